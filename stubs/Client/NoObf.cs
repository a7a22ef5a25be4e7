// Stand-in for Vintage Story (the game can't be had here): the transform editor's list of extra transforms.
namespace Vintagestory.Client.NoObf;

public class TransformConfig
{
    public string AttributeName;
    public string Title;
}

public class GuiDialogTransformEditor
{
    public static List<TransformConfig> extraTransforms = new();
}
