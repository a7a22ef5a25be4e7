// Stand-in for Vintage Story (the game can't be had here): the Cairo drawing types the mod's dialogs use; drawing does nothing.
namespace Cairo;

public enum Format
{
    Argb32
}

public enum LineJoin
{
    Miter,
    Round,
    Bevel
}

public struct Color
{
    public Color(double r, double g, double b, double a = 1)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public double R { get; set; }
    public double G { get; set; }
    public double B { get; set; }
    public double A { get; set; }
}

public struct TextExtents
{
    public double Width { get; set; }
    public double YBearing { get; set; }
}

public class ImageSurface : IDisposable
{
    public ImageSurface(Format format, int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    public void Dispose()
    {
    }
}

/// <summary>
/// Every Context method has an empty body in this stub, so nothing is drawn onto the surface,
/// unlike Cairo, which renders each call.
/// </summary>
public class Context : IDisposable
{
    public Context(ImageSurface surface)
    {
    }

    public double LineWidth { get; set; }
    public LineJoin LineJoin { get; set; }

    public void Save()
    {
    }

    public void Restore()
    {
    }

    public void Rectangle(double x, double y, double width, double height)
    {
    }

    public void MoveTo(double x, double y)
    {
    }

    public void LineTo(double x, double y)
    {
    }

    public void Arc(double xc, double yc, double radius, double angle1, double angle2)
    {
    }

    public void ClosePath()
    {
    }

    public void SetSourceColor(Color color)
    {
    }

    public void SetSourceRGBA(double r, double g, double b, double a)
    {
    }

    public void SetSourceSurface(ImageSurface source, int x, int y)
    {
    }

    public void Fill()
    {
    }

    public void FillPreserve()
    {
    }

    public void Stroke()
    {
    }

    public void Dispose()
    {
    }
}
