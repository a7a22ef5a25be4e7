/*
 * Draws a single planchet above a press block. UpdateMeshes reads the planchet's scale, may hand
 * itself to a shape-loading helper and stop early, then generates the mesh, lays it flat and
 * narrows it before uploading. Each frame lifts the mesh slightly, scales it by the planchet's own
 * factor about the block's center line and draws it once. Dispose queues unregistration and frees
 * the mesh.
 */
using Coinage.Items;
using Coinage.Util;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.BlockEntityRenderers;

class CoinpressPlanchetRenderer : IRenderer
{
    readonly ICoreClientAPI _capi;
    readonly BlockPos _pos;
    readonly ItemSlot _slot;
    readonly Matrixf ModelMat = new();
    MeshRef _planchetMeshRef;
    float _scaleXZ;

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    public CoinpressPlanchetRenderer(ICoreClientAPI capi, ItemSlot planchetSlot, BlockPos pos)
    {
        _capi = capi;
        _pos = pos;
        _slot = planchetSlot;

        _capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "coinpressplanchet");
        UpdateMeshes();
    }

    public void UpdateMeshes()
    {
        if (_slot.Empty || _slot.Itemstack.Collectible is not ItemPlanchet itemPlanchet) return;

        // A missing attribute gives 0, which flattens the drawn mesh to zero width in X and Z.
        _scaleXZ = itemPlanchet.Attributes["coinPress"]["scaleXZ"].AsFloat(0f);

        // When the helper returns true, nothing is built yet; UpdateMeshes is passed in as the
        // callback.
        if (CollectibleUtils.WaitUntilShapeLoaded(_slot.Itemstack, UpdateMeshes, true)) return;

        var mesh = itemPlanchet.GenMesh(_slot, _capi.ItemTextureAtlas, _pos);
        // A quarter turn about the X axis pivoting at height 0.5, then a shift of 0.46 down and
        // 0.5 along Z, then a squeeze to 0.1 in X and Z and 0.6 in Y about the center column.
        mesh.Rotate(new Vec3f(0, 0.5f, 0), GameMath.PIHALF, 0, 0);
        mesh.Translate(0, -0.46f, 0.5f);
        mesh.Scale(new Vec3f(0.5f, 0, 0.5f), 0.1f, 0.6f, 0.1f);

        _planchetMeshRef?.Dispose();
        _planchetMeshRef = _capi.Render.UploadMesh(mesh);
        mesh.Dispose();
    }

    public void Dispose()
    {
        _capi.Event.EnqueueMainThreadTask(() =>
        {
            _capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        }, "unregister-CoinpressPlanchetRenderer");
        _planchetMeshRef?.Dispose();
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (_planchetMeshRef is null || !_planchetMeshRef.Initialized || _planchetMeshRef.Disposed || _slot.Empty) return;

        var rpi = _capi.Render;
        var cameraPos = _capi.World.Player.Entity.CameraPos;

        rpi.GlDisableCullFace();
        rpi.GlToggleBlend(true);

        var prog = rpi.PreparedStandardShader(_pos.X, _pos.Y, _pos.Z);
        prog.Tex2D = _capi.ItemTextureAtlas.AtlasTextures[0].TextureId;
        // Both leading translations only add offsets, so the 0.17 lift and the camera-relative
        // move could be swapped without effect; the scale is applied about the block's vertical
        // center line.
        prog.ModelMatrix = ModelMat
            .Identity()
            .Translate(0, 0.17f, 0)
            .Translate(_pos.X - cameraPos.X, _pos.Y - cameraPos.Y, _pos.Z - cameraPos.Z)
            .Translate(0.5f, 0, 0.5f)
            .Scale(_scaleXZ, 0.6f, _scaleXZ)
            .Translate(-0.5f, 0, -0.5f)
            .Values;
        prog.ViewMatrix = rpi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rpi.CurrentProjectionMatrix;

        rpi.RenderMesh(_planchetMeshRef);

        prog.Stop();
    }
}
