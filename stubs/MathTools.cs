// Stand-in for Vintage Story (the game can't be had here): vectors, positions, facings, matrices and maths.
using ProtoBuf;

namespace Vintagestory.API.MathTools;

[ProtoContract]
public struct FastVec2i
{
    [ProtoMember(1)] public int X;
    [ProtoMember(2)] public int Y;

    public FastVec2i(int x, int y)
    {
        X = x;
        Y = y;
    }

    public static bool operator ==(FastVec2i a, FastVec2i b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(FastVec2i a, FastVec2i b) => !(a == b);
    public override bool Equals(object obj) => obj is FastVec2i o && o == this;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"{X},{Y}";
}

public struct FastVec3f
{
    public float X, Y, Z;

    public FastVec3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

public class Vec3f
{
    public float X, Y, Z;
    public static Vec3f Zero => new();

    public Vec3f() { }

    public Vec3f(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Vec4f ToVec4f(float w) => new(X, Y, Z, w);
}

public class Vec4f
{
    public float X, Y, Z, W;
    public float R => X;
    public float G => Y;
    public float B => Z;
    public float A => W;
    public Vec3f XYZ => new(X, Y, Z);

    public Vec4f() { }

    public Vec4f(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }
}

public class Vec3d
{
    public double X, Y, Z;

    public Vec3d() { }

    public Vec3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Vec3d Add(double x, double y, double z)
    {
        X += x;
        Y += y;
        Z += z;
        return this;
    }

    public Vec3d AddCopy(Vec3d other) => new(X + other.X, Y + other.Y, Z + other.Z);

    public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
}

public class BlockPos
{
    public int X, Y, Z;
    /// <summary>
    /// This gives Y unchanged because this stub's BlockPos has no dimension; in Vintage Story,
    /// InternalY also adds the dimension offset to Y.
    /// </summary>
    public int InternalY => Y;

    public BlockPos() { }

    public BlockPos(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public BlockPos Copy() => new(X, Y, Z);

    public BlockPos Offset(BlockFacing facing)
    {
        X += facing.Normali.X;
        Y += facing.Normali.Y;
        Z += facing.Normali.Z;
        return this;
    }

    public BlockPos UpCopy(int dy = 1) => new(X, Y + dy, Z);
    public BlockPos DownCopy(int dy = 1) => new(X, Y - dy, Z);

    public Vec3d ToVec3d() => new(X, Y, Z);

    public BlockFacing FacingFrom(BlockPos other)
    {
        int dx = X - other.X, dz = Z - other.Z;
        if (Math.Abs(dx) >= Math.Abs(dz))
        {
            return dx >= 0 ? BlockFacing.EAST : BlockFacing.WEST;
        }
        return dz >= 0 ? BlockFacing.SOUTH : BlockFacing.NORTH;
    }

    /// <summary>
    /// The api argument is ignored and the absolute coordinates come back unchanged; in Vintage
    /// Story this turns them into the coordinates shown to players.
    /// </summary>
    public Vec3d ToLocalPosition(object api) => ToVec3d();

    public override bool Equals(object obj) => obj is BlockPos o && o.X == X && o.Y == Y && o.Z == Z;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"{X}, {Y}, {Z}";
}

public class Vec3i
{
    public int X, Y, Z;

    public Vec3i(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new("north", 0, -1, 2);
    public static readonly BlockFacing EAST = new("east", 1, 0, 1);
    public static readonly BlockFacing SOUTH = new("south", 0, 1, 0);
    public static readonly BlockFacing WEST = new("west", -1, 0, 3);
    public static readonly BlockFacing UP = new("up", 0, 0, -1, 1);
    public static readonly BlockFacing DOWN = new("down", 0, 0, -1, -1);
    public static readonly BlockFacing[] HORIZONTALS = [NORTH, EAST, SOUTH, WEST];
    public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];

    public string Code { get; }
    public Vec3i Normali { get; }
    public Vec3f Normalf { get; }
    public int HorizontalAngleIndex { get; }

    BlockFacing(string code, int x, int z, int angleIndex, int y = 0)
    {
        Code = code;
        Normali = new Vec3i(x, y, z);
        Normalf = new Vec3f(x, y, z);
        HorizontalAngleIndex = angleIndex;
    }

    public BlockFacing Opposite => this == NORTH ? SOUTH : this == SOUTH ? NORTH : this == EAST ? WEST : this == WEST ? EAST : this == UP ? DOWN : UP;

    public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());

    public override string ToString() => Code;
}

public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;

    public Cuboidf() { }

    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        X1 = x1;
        Y1 = y1;
        Z1 = z1;
        X2 = x2;
        Y2 = y2;
        Z2 = z2;
    }

    /// <summary>
    /// degX and degZ are ignored and only the Y rotation about origin is applied, whereas Vintage
    /// Story's RotatedCopy rotates about all three axes.
    /// </summary>
    public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
    {
        var mat = new Matrixf().Translate((float)origin.X, (float)origin.Y, (float)origin.Z).RotateY(degY * GameMath.DEG2RAD).Translate((float)-origin.X, (float)-origin.Y, (float)-origin.Z);
        var a = mat.TransformVector(new Vec4f(X1, Y1, Z1, 1));
        var b = mat.TransformVector(new Vec4f(X2, Y2, Z2, 1));
        return new Cuboidf(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }
}

public enum EnumAxis
{
    X,
    Y,
    Z
}

public static class GameMath
{
    public const float PIHALF = MathF.PI / 2;
    public const float DEG2RAD = MathF.PI / 180f;
    public const float RAD2DEG = 180f / MathF.PI;

    public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
    public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
    public static float Sin(float value) => MathF.Sin(value);
    public static float Cos(float value) => MathF.Cos(value);
}

public static class ColorUtil
{
    public static readonly Vec4f WhiteArgbVec = new(1, 1, 1, 1);
}

public class Matrixf
{
    public float[] Values = Mat4f.Create();

    public Matrixf Identity()
    {
        Mat4f.Identity(Values);
        return this;
    }

    public Matrixf Translate(float x, float y, float z)
    {
        Mat4f.Translate(Values, Values, x, y, z);
        return this;
    }

    public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);

    public Matrixf Scale(float x, float y, float z)
    {
        Mat4f.Scale(Values, Values, [x, y, z]);
        return this;
    }

    public Matrixf RotateY(float rad)
    {
        Mat4f.RotateY(Values, Values, rad);
        return this;
    }

    public Vec4f TransformVector(Vec4f v)
    {
        var m = Values;
        return new Vec4f(
            m[0] * v.X + m[4] * v.Y + m[8] * v.Z + m[12] * v.W,
            m[1] * v.X + m[5] * v.Y + m[9] * v.Z + m[13] * v.W,
            m[2] * v.X + m[6] * v.Y + m[10] * v.Z + m[14] * v.W,
            m[3] * v.X + m[7] * v.Y + m[11] * v.Z + m[15] * v.W);
    }
}

public static class Mat4f
{
    public static float[] Create() => Identity(new float[16]);

    public static float[] Identity(float[] m)
    {
        Array.Clear(m);
        m[0] = m[5] = m[10] = m[15] = 1;
        return m;
    }

    public static float[] Multiply(float[] output, float[] a, float[] b)
    {
        var r = new float[16];
        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                float sum = 0;
                for (int k = 0; k < 4; k++)
                {
                    sum += a[k * 4 + row] * b[col * 4 + k];
                }
                r[col * 4 + row] = sum;
            }
        }
        Array.Copy(r, output, 16);
        return output;
    }

    public static float[] Translate(float[] output, float[] input, float x, float y, float z)
    {
        var t = Create();
        t[12] = x;
        t[13] = y;
        t[14] = z;
        return Multiply(output, input, t);
    }

    public static float[] Scale(float[] output, float[] input, float[] scale)
    {
        var s = Create();
        s[0] = scale[0];
        s[5] = scale[1];
        s[10] = scale[2];
        return Multiply(output, input, s);
    }

    public static float[] RotateX(float[] output, float[] input, float rad)
    {
        var r = Create();
        r[5] = MathF.Cos(rad);
        r[6] = MathF.Sin(rad);
        r[9] = -MathF.Sin(rad);
        r[10] = MathF.Cos(rad);
        return Multiply(output, input, r);
    }

    public static float[] RotateY(float[] output, float[] input, float rad)
    {
        var r = Create();
        r[0] = MathF.Cos(rad);
        r[2] = -MathF.Sin(rad);
        r[8] = MathF.Sin(rad);
        r[10] = MathF.Cos(rad);
        return Multiply(output, input, r);
    }

    public static float[] RotateZ(float[] output, float[] input, float rad)
    {
        var r = Create();
        r[0] = MathF.Cos(rad);
        r[1] = MathF.Sin(rad);
        r[4] = -MathF.Sin(rad);
        r[5] = MathF.Cos(rad);
        return Multiply(output, input, r);
    }

    public static float[] MulWithVec4(float[] m, float[] v) =>
    [
        m[0] * v[0] + m[4] * v[1] + m[8] * v[2] + m[12] * v[3],
        m[1] * v[0] + m[5] * v[1] + m[9] * v[2] + m[13] * v[3],
        m[2] * v[0] + m[6] * v[1] + m[10] * v[2] + m[14] * v[3],
        m[3] * v[0] + m[7] * v[1] + m[11] * v[2] + m[15] * v[3],
    ];
}
