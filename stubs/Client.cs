// Stand-in for Vintage Story (the game can't be had here): client API; drawing and GL calls are no-ops, meshes hold real vertices.
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumRenderStage
{
    Before,
    Opaque,
    OIT,
    AfterOIT,
    ShadowFar,
    ShadowFarDone,
    ShadowNear,
    ShadowNearDone,
    AfterPostProcessing,
    AfterBlit,
    Ortho,
    AfterFinalComposition,
    Done
}

public enum EnumItemRenderTarget
{
    Gui,
    HandTp,
    HandTpOff,
    Ground
}

public enum EnumReflectiveMode
{
    None,
    Weak,
    Medium,
    Strong,
    Sparkly,
    Mild
}

public enum EnumChunkRenderPass
{
    Opaque,
    OpaqueNoCull,
    BlendNoCull,
    Transparent,
    Liquid,
    TopSoil,
    Meta
}

public enum EnumShaderType
{
    FragmentShader = 35632,
    VertexShader = 35633,
    GeometryShader = 36313
}

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public static class VertexFlags
{
    public const int ReflectiveBitsPos = 12;
    public const int ReflectiveBitMask = 0b111 << ReflectiveBitsPos;

    public static int PackNormal(double x, double y, double z)
    {
        int Pack(double v) => (int)Math.Round((v + 1) * 7) & 0xF;
        return (Pack(x) << 15) | (Pack(y) << 19) | (Pack(z) << 23);
    }
}

public class ModelTransform
{
    public FastVec3f Translation;
    public FastVec3f Rotation;
    public FastVec3f Origin = new(0.5f, 0.5f, 0.5f);
    [JsonProperty("scale")] public float Scale = 1;
}

public class CustomMeshDataPartFloat
{
    public float[] Values;
    public int Count;
    public bool Instanced;
    public bool StaticDraw;
    public int[] InterleaveOffsets;
    public int[] InterleaveSizes;
    public int InterleaveStride;

    public CustomMeshDataPartFloat(int capacity)
    {
        Values = new float[capacity];
    }
}

public class MeshData
{
    public float[] xyz;
    public float[] Uv;
    public byte[] Rgba;
    public int[] Flags;
    public int[] Indices;
    public int VerticesCount;
    public int IndicesCount;
    public int VerticesPerFace = 4;
    public int IndicesPerFace = 6;
    public List<byte> XyzFaces = [];
    public List<int> TextureIds = [];
    public List<int> ClimateColorMapIds;
    public List<int> SeasonColorMapIds;
    public List<short> RenderPassesAndExtraBits;
    public CustomMeshDataPartFloat CustomFloats;

    /// <summary>
    /// Every array is allocated whatever the four with-flags say, unlike the game, where a false
    /// flag leaves that array unallocated.
    /// </summary>
    public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
    {
        xyz = new float[capacityVertices * 3];
        Uv = new float[capacityVertices * 2];
        Rgba = new byte[capacityVertices * 4];
        Flags = new int[capacityVertices];
        Indices = new int[capacityIndices];
    }

    public MeshData WithColorMaps()
    {
        ClimateColorMapIds = [];
        SeasonColorMapIds = [];
        return this;
    }

    public MeshData WithRenderpasses()
    {
        RenderPassesAndExtraBits = [];
        return this;
    }

    public void AddXyzFace(byte faceIndex) => XyzFaces.Add(faceIndex);
    public void AddTextureId(int textureId) => TextureIds.Add(textureId);

    public void AddColorMapIndex(int climateMapIndex, int seasonMapIndex)
    {
        ClimateColorMapIds.Add(climateMapIndex);
        SeasonColorMapIds.Add(seasonMapIndex);
    }

    public void AddRenderPass(short renderPass) => RenderPassesAndExtraBits.Add(renderPass);

    public void AddIndex(int index)
    {
        if (IndicesCount >= Indices.Length)
        {
            Array.Resize(ref Indices, Math.Max(16, Indices.Length * 2));
        }
        Indices[IndicesCount++] = index;
    }

    public void AddVertex(float x, float y, float z, float u, float v)
    {
        if (VerticesCount * 3 >= xyz.Length)
        {
            int capacity = Math.Max(16, VerticesCount * 2);
            Array.Resize(ref xyz, capacity * 3);
            Array.Resize(ref Uv, capacity * 2);
            Array.Resize(ref Rgba, capacity * 4);
            Array.Resize(ref Flags, capacity);
        }
        xyz[VerticesCount * 3] = x;
        xyz[VerticesCount * 3 + 1] = y;
        xyz[VerticesCount * 3 + 2] = z;
        Uv[VerticesCount * 2] = u;
        Uv[VerticesCount * 2 + 1] = v;
        Array.Fill(Rgba, (byte)255, VerticesCount * 4, 4);
        VerticesCount++;
    }

    public MeshData MatrixTransform(float[] matrix)
    {
        for (int i = 0; i < VerticesCount; i++)
        {
            var v = Mat4f.MulWithVec4(matrix, [xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2], 1]);
            xyz[i * 3] = v[0];
            xyz[i * 3 + 1] = v[1];
            xyz[i * 3 + 2] = v[2];
        }
        return this;
    }

    public MeshData Translate(float x, float y, float z) => MatrixTransform(new Matrixf().Translate(x, y, z).Values);

    public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) =>
        MatrixTransform(new Matrixf().Translate(origin.X, origin.Y, origin.Z).Scale(scaleX, scaleY, scaleZ).Translate(-origin.X, -origin.Y, -origin.Z).Values);

    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
    {
        var m = Mat4f.Create();
        Mat4f.Translate(m, m, origin.X, origin.Y, origin.Z);
        Mat4f.RotateX(m, m, radX);
        Mat4f.RotateY(m, m, radY);
        Mat4f.RotateZ(m, m, radZ);
        Mat4f.Translate(m, m, -origin.X, -origin.Y, -origin.Z);
        return MatrixTransform(m);
    }

    public MeshData ModelTransform(ModelTransform transform)
    {
        var o = transform.Origin;
        var r = transform.Rotation;
        var t = transform.Translation;
        var m = Mat4f.Create();
        Mat4f.Translate(m, m, o.X + t.X, o.Y + t.Y, o.Z + t.Z);
        Mat4f.RotateX(m, m, r.X * GameMath.DEG2RAD);
        Mat4f.RotateY(m, m, r.Y * GameMath.DEG2RAD);
        Mat4f.RotateZ(m, m, r.Z * GameMath.DEG2RAD);
        Mat4f.Scale(m, m, [transform.Scale, transform.Scale, transform.Scale]);
        Mat4f.Translate(m, m, -o.X, -o.Y, -o.Z);
        return MatrixTransform(m);
    }

    /// <summary>
    /// Only vertices, colours, flags, indices, face ids and texture ids are appended; the source's
    /// climate and season colour map ids and render passes are not carried over, unlike the game.
    /// </summary>
    public void AddMeshData(MeshData data)
    {
        int offset = VerticesCount;
        for (int i = 0; i < data.VerticesCount; i++)
        {
            AddVertex(data.xyz[i * 3], data.xyz[i * 3 + 1], data.xyz[i * 3 + 2], data.Uv[i * 2], data.Uv[i * 2 + 1]);
            Array.Copy(data.Rgba, i * 4, Rgba, (VerticesCount - 1) * 4, 4);
            Flags[VerticesCount - 1] = data.Flags[i];
        }
        for (int i = 0; i < data.IndicesCount; i++)
        {
            AddIndex(data.Indices[i] + offset);
        }
        XyzFaces.AddRange(data.XyzFaces);
        TextureIds.AddRange(data.TextureIds);
    }

    public MeshData Clone()
    {
        var clone = new MeshData(0, 0) { VerticesPerFace = VerticesPerFace, IndicesPerFace = IndicesPerFace, CustomFloats = CustomFloats };
        clone.AddMeshData(this);
        return clone;
    }

    public void Dispose() { }
}

public class MeshRef : IDisposable
{
    public bool Initialized = true;
    public bool Disposed;
    public MeshData Data;

    public void Dispose() => Disposed = true;
}

public class MultiTextureMeshRef : MeshRef
{
}

public class ItemRenderInfo
{
    public MultiTextureMeshRef ModelRef;
}

public class TextureAtlasPosition
{
    public int atlasTextureId;
    public float x1, y1, x2, y2;
}

public class ITexPositionSource
{
    /// <summary>
    /// Every texture code gives the same fixed position, the first 1/16 square of atlas 1, unlike
    /// the game, where each code is looked up.
    /// </summary>
    public virtual TextureAtlasPosition this[string textureCode] => new() { atlasTextureId = 1, x1 = 0, y1 = 0, x2 = 1 / 16f, y2 = 1 / 16f };
}

public class TesselationMetaData
{
    public ITexPositionSource TexSource;
    public int GeneralGlowLevel;
    public int ClimateColorMapId;
    public int SeasonColorMapId;
}

public class ITextureAtlasAPI
{
    public List<LoadedTexture> AtlasTextures = [new(null) { TextureId = 1 }];
    public TextureAtlasPosition[] Positions = [new() { atlasTextureId = 1, x2 = 1 / 16f, y2 = 1 / 16f }];
}

public class ITerrainMeshPool
{
    public readonly List<MeshData> Meshes = [];

    public void AddMeshData(MeshData data, int lodlevel = 1) => Meshes.Add(data);
    /// <summary>
    /// Meshes are only collected in a list and lod level is ignored; in the game they go into the
    /// chunk's render pool.
    /// </summary>
    public void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1) => Meshes.Add(data?.Clone().MatrixTransform(tfMatrix));
}

public class ITesselatorAPI
{
    /// <summary>
    /// Each element becomes a plain box of 8 shared corner vertices and 12 triangles with zero UVs,
    /// recursing into children. Element rotations, face textures and the collectible are ignored,
    /// unlike the game's tesselator, which builds textured quads per face.
    /// </summary>
    public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null)
    {
        modeldata = new MeshData(0, 0);
        foreach (var element in shape?.Elements ?? [])
        {
            AddElement(modeldata, element);
        }
        if (meshRotationDeg != null)
        {
            modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), meshRotationDeg.X * GameMath.DEG2RAD, meshRotationDeg.Y * GameMath.DEG2RAD, meshRotationDeg.Z * GameMath.DEG2RAD);
        }
    }

    static void AddElement(MeshData mesh, ShapeElement element)
    {
        float[] a = element.From.Select(v => (float)v / 16f).ToArray();
        float[] b = element.To.Select(v => (float)v / 16f).ToArray();
        int start = mesh.VerticesCount;
        for (int corner = 0; corner < 8; corner++)
        {
            mesh.AddVertex((corner & 1) == 0 ? a[0] : b[0], (corner & 2) == 0 ? a[1] : b[1], (corner & 4) == 0 ? a[2] : b[2], 0, 0);
        }
        int[] quads = [0, 1, 3, 2, 4, 6, 7, 5, 0, 4, 5, 1, 2, 3, 7, 6, 0, 2, 6, 4, 1, 5, 7, 3];
        for (int q = 0; q < quads.Length; q += 4)
        {
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
            {
                mesh.AddIndex(start + quads[q + i]);
            }
        }
        foreach (var child in element.Children ?? [])
        {
            AddElement(mesh, child);
        }
    }

    public ICoreAPI Api;

    public void TesselateItem(Item item, out MeshData modeldata) =>
        TesselateShape(item, item.Shape?.Base is { } loc ? Shape.TryGet(Api, new AssetLocation(loc.Domain, "shapes/" + loc.Path + ".json")) : null, out modeldata);

    /// <summary>
    /// The collectible is ignored and a source giving the one fixed position is returned.
    /// </summary>
    public ITexPositionSource GetTextureSource(CollectibleObject collectible) => new();
}

public class ActiveSlotChangeEventArgs
{
    public int FromSlot;
    public int ToSlot;

    public ActiveSlotChangeEventArgs(int fromSlot, int toSlot)
    {
        FromSlot = fromSlot;
        ToSlot = toSlot;
    }
}

public class IClientEventAPI : IEventAPI
{
    public readonly List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers = [];
    public event Action<ActiveSlotChangeEventArgs> AfterActiveSlotChanged;
    public event ActionBoolReturn ReloadShader;

    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));

    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));

    public void TriggerAfterActiveSlotChanged(ActiveSlotChangeEventArgs args) => AfterActiveSlotChanged?.Invoke(args);
}

public class IInputAPI
{
    public int MouseX;
    public int MouseY;

    public void TriggerOnMouseLeaveSlot(ItemSlot slot) { }
}

public class FrameProfilerUtil
{
    public void Mark(string code) { }
}

public class IClientPlayer : IPlayer
{
    public EnumHandInteract LastFpAnimation;

    /// <summary>
    /// Only records the animation; nothing is played.
    /// </summary>
    public void TriggerFpAnimation(EnumHandInteract anim) => LastFpAnimation = anim;
}

public class IClientWorldAccessor : IWorldAccessor
{
    public FrameProfilerUtil FrameProfiler = new();
}

public class IStandardShaderProgram : IShaderProgram
{
    public int Tex2D;
    public float[] ModelMatrix;
    public float[] ViewMatrix;
    public float[] ProjectionMatrix;
    public int ExtraGlow;
    public Vec3f RgbaAmbientIn;
    public Vec4f RgbaFogIn;
    public float FogMinIn;
    public float FogDensityIn;
    public Vec4f RgbaTint;
    public Vec4f RgbaLightIn;
    public int DontWarpVertices;
    public int AddRenderFlags;
    public float ExtraGodray;
    public int NormalShaded;
}

public class IShader
{
    public EnumShaderType Type;
    public string Code;
}

public class IShaderProgram
{
    public string AssetDomain;
    public string PassName;
    public IShader VertexShader;
    public IShader FragmentShader;
    public bool Disposed;
    public bool Compiled;
    internal string AssetsRoot;

    /// <summary>
    /// Only checks that the .vsh and .fsh files exist and reads their text; no GLSL is compiled, so
    /// a shader with errors still returns true, unlike the game.
    /// </summary>
    public bool Compile()
    {
        string basePath = Path.Combine(AssetsRoot ?? "", AssetDomain ?? "game", "shaders", PassName ?? "");
        if (!File.Exists(basePath + ".vsh") || !File.Exists(basePath + ".fsh"))
        {
            return false;
        }
        VertexShader.Code = File.ReadAllText(basePath + ".vsh");
        FragmentShader.Code = File.ReadAllText(basePath + ".fsh");
        return Compiled = true;
    }

    public void Use() { }
    public void Stop() { }
    public void BindTexture2D(string samplerName, int textureId, int textureNumber) { }
    public void Uniform(string uniformName, float value) { }
    public void Uniform(string uniformName, Vec3f value) { }
    public void Uniform(string uniformName, Vec4f value) { }
    public void UniformMatrix(string uniformName, float[] matrix) { }
    public void Dispose() => Disposed = true;
}

public class IShaderAPI
{
    readonly Dictionary<string, IShaderProgram> _programs = [];
    public string AssetsRoot;

    public IShaderProgram NewShaderProgram() => new() { AssetsRoot = AssetsRoot };
    public IShader NewShader(EnumShaderType shaderType) => new() { Type = shaderType };

    public int RegisterFileShaderProgram(string name, IShaderProgram program)
    {
        program.PassName = name;
        _programs[name] = program;
        return _programs.Count;
    }

    public IShaderProgram GetProgramByName(string name) => _programs.GetValueOrDefault(name);
}

public class IRenderAPI
{
    public readonly List<MeshRef> UploadedMeshes = [];
    public readonly IStandardShaderProgram StandardShader = new();
    public float[] CameraMatrixOriginf = Mat4f.Create();
    public float[] CurrentProjectionMatrix = Mat4f.Create();
    public Vec4f FogColor = new(1, 1, 1, 1);
    public Vec3f AmbientColor = new(1, 1, 1);
    public float FogMin;
    public float FogDensity;

    /// <summary>
    /// A clone of the mesh is kept in UploadedMeshes instead of going to the GPU, so later changes
    /// to the source mesh don't reach it.
    /// </summary>
    public MeshRef UploadMesh(MeshData data) => Upload(new MeshRef { Data = data?.Clone() });
    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => Upload(new MultiTextureMeshRef { Data = data?.Clone() });

    T Upload<T>(T meshRef) where T : MeshRef
    {
        UploadedMeshes.Add(meshRef);
        return meshRef;
    }

    /// <summary>
    /// Position and colour are ignored and the same shader comes back with no uniforms set, unlike
    /// the game, which sets fog and light for that position.
    /// </summary>
    public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => StandardShader;
    public void RenderMesh(MeshRef meshRef) { }
    public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0) { }
    public void RenderMeshInstanced(MeshRef meshRef, int quantity = 1) { }
    public void GlDisableCullFace() { }
    public void GlEnableCullFace() { }
    public void GlToggleBlend(bool blend) { }
    public void BindTexture2d(int textureid) { }
    public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) { }
}

public class ICoreClientAPI : ICoreAPI
{
    public readonly List<string> ChatMessages = [];
    public readonly List<string> IngameErrors = [];
    public Server.IServerPlayer ServerPlayer;
    public bool IsGamePaused;

    public ICoreClientAPI()
    {
        Side = EnumAppSide.Client;
        base.Event = new IClientEventAPI();
        base.World = new IClientWorldAccessor { Api = this };
        base.Network = new IClientNetworkAPI { Api = this };
        Gui = new IGuiAPI(this);
    }

    public new IClientEventAPI Event => (IClientEventAPI)base.Event;
    public new IClientWorldAccessor World => (IClientWorldAccessor)base.World;
    public new IClientNetworkAPI Network => (IClientNetworkAPI)base.Network;
    public IGuiAPI Gui { get; }
    public IInputAPI Input { get; } = new();
    public IRenderAPI Render { get; } = new();
    public IShaderAPI Shader { get; } = new();
    public ITesselatorAPI Tesselator => _tesselator ??= new ITesselatorAPI { Api = this };
    ITesselatorAPI _tesselator;
    public ITextureAtlasAPI ItemTextureAtlas { get; } = new();
    public ITextureAtlasAPI BlockTextureAtlas { get; } = new();

    /// <summary>
    /// Messages are only recorded here, and errors in IngameErrors as "code: text"; nothing is
    /// shown.
    /// </summary>
    public void ShowChatMessage(string message) => ChatMessages.Add(message);

    public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(errorCode + ": " + text);
}
