/*
 * Draws the item held in a slot, plus a nails shape, at a block position during the opaque render
 * stage. The constructor registers the renderer with the client event system and builds both
 * meshes straight away. UpdateMeshes tesselates the item and the nails shape, turns both about the
 * block's center column by a fixed angle, and uploads them, replacing any earlier meshes. Each
 * frame draws nothing unless the slot holds something and both mesh references are live; otherwise
 * it draws the item mesh with the item atlas and the nails with the block atlas. Dispose queues
 * unregistration and frees both meshes.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.BlockEntityRenderers;

class AnvilPileRenderer : IRenderer
{
    readonly ICoreClientAPI _capi;
    readonly BlockPos _pos;
    readonly ItemSlot _slot;
    readonly Matrixf ModelMat = new();
    readonly float _rotation;
    MeshRef _anvilMeshRef;
    MeshRef _nailsMeshRef;

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    public AnvilPileRenderer(ICoreClientAPI capi, ItemSlot anvilSlot, BlockPos pos, float rotation)
    {
        _capi = capi;
        _pos = pos;
        _slot = anvilSlot;
        _rotation = rotation;
        _capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "anvilpile");
        UpdateMeshes();
    }

    public void UpdateMeshes()
    {
        // An empty slot or a block stack stops the rebuild, and any meshes uploaded earlier are
        // left as they were.
        if (_slot.Empty || _slot.Itemstack.Class is EnumItemClass.Block) return;

        // Anvil mesh
        var anvil = _slot.Itemstack.Item;
        _capi.Tesselator.TesselateItem(anvil, out var meshData);
        // Turning about (0.5, 0, 0.5) spins the mesh in place around the block's vertical center
        // line instead of swinging it around the block corner; _rotation is in degrees.
        meshData.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0, GameMath.DEG2RAD * _rotation, 0);
        meshData.Translate(0, 0.035f, 0);
        // The old GPU mesh is released before its reference is overwritten, so repeated updates do
        // not pile up uploaded meshes.
        _anvilMeshRef?.Dispose();
        _anvilMeshRef = _capi.Render.UploadMesh(meshData);

        // Nails mesh
        var nails = Shape.TryGet(_capi, "coinage:shapes/block/pilenails.json");
        // The block at _pos is passed as the texture source, so the nails take their textures from
        // that block.
        var pileblock = _capi.World.BlockAccessor.GetBlock(_pos);
        _capi.Tesselator.TesselateShape(pileblock, nails, out var nailsData);
        nailsData.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0, GameMath.DEG2RAD * _rotation, 0);
        _nailsMeshRef?.Dispose();
        _nailsMeshRef = _capi.Render.UploadMesh(nailsData);

        // Only the uploaded references are kept; the CPU-side mesh data is released once both
        // uploads are done.
        meshData.Dispose();
        nailsData.Dispose();
    }

    public void Dispose()
    {
        // Unregistration is queued onto the main thread, while the meshes are freed immediately;
        // the Disposed checks in OnRenderFrame cover frames drawn in between.
        _capi.Event.EnqueueMainThreadTask(() =>
        {
            _capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        }, "unregister-AnvilPileRenderer");
        _anvilMeshRef?.Dispose();
        _nailsMeshRef?.Dispose();
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (_slot.Empty || _anvilMeshRef is null || !_anvilMeshRef.Initialized || _anvilMeshRef.Disposed 
            || _nailsMeshRef is null || !_nailsMeshRef.Initialized || _nailsMeshRef.Disposed) return;

        var rpi = _capi.Render;
        var cameraPos = _capi.World.Player.Entity.CameraPos;

        rpi.GlDisableCullFace();
        rpi.GlToggleBlend(true);

        var prog = rpi.PreparedStandardShader(_pos.X, _pos.Y, _pos.Z);
        prog.Tex2D = _capi.ItemTextureAtlas.AtlasTextures[0].TextureId;
        prog.ViewMatrix = rpi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rpi.CurrentProjectionMatrix;

        // The view matrix is camera-at-origin, so the model is moved by block position minus
        // camera position.
        prog.ModelMatrix = ModelMat
            .Identity()
            .Translate(_pos.X - cameraPos.X, _pos.Y - cameraPos.Y, _pos.Z - cameraPos.Z)
            .Values;

        rpi.RenderMesh(_anvilMeshRef);

        // The two meshes come from different atlases, so only the texture changes between draws;
        // the model matrix is shared.
        prog.Tex2D = _capi.BlockTextureAtlas.AtlasTextures[0].TextureId;

        rpi.RenderMesh(_nailsMeshRef);

        prog.Stop();
    }
}
