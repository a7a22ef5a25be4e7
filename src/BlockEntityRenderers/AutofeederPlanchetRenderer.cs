/*
 * Draws a stack of planchet meshes at a fixed spot beside the block, the spot being turned to
 * match the block's "side" variant. The constructor works out that horizontal offset once,
 * registers the renderer and builds the mesh. UpdateMeshes reads the planchet's scale, may hand
 * itself to a shape-loading helper and stop early, then generates, reshapes and uploads one
 * planchet mesh. Each frame draws that single mesh once per item in the stack, capped at 23,
 * raising each copy a little above the previous one.
 */
using Coinage.Items;
using Coinage.Util;
using System;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Coinage.BlockEntityRenderers;

class AutofeederPlanchetRenderer : IRenderer
{
    readonly ICoreClientAPI _capi;
    readonly BlockPos _pos;
    readonly ItemSlot _slot;
    readonly Matrixf ModelMat = new();
    MeshRef _planchetMeshRef;
    float _scaleXZ;
    readonly float _offsetX, _offsetZ; // Offset to position at the right part of the feeding dock

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    public AutofeederPlanchetRenderer(ICoreClientAPI capi, ItemSlot planchetSlot, BlockPos pos)
    {
        _capi = capi;
        _pos = pos;
        _slot = planchetSlot;

        // Calculate position offset based off block orientation
        var blockFacing = BlockFacing.FromCode(_capi.World.BlockAccessor.GetBlock(_pos)?.Variant?["side"] ?? "north").Opposite;
        // HorizontalAngleIndex times 90 gives one of 0, 90, 180 or 270 degrees.
        var blockAngle = blockFacing.HorizontalAngleIndex * 90;
        var angleRad = GameMath.DEG2RAD * blockAngle;
        const float pressCenterX = 0.68f, pressCenterZ = 0.01f;
        float cos = GameMath.Cos(angleRad), sin = GameMath.Sin(angleRad);
        // Rotates the point (0.68, 0.01) by the block angle. At 0° the offset is (0.68, 0.01); at
        // 90°, with cos 0 and sin 1, it becomes (-0.01, -0.68).
        _offsetX = pressCenterX * cos - pressCenterZ * sin;
        _offsetZ = -pressCenterX * sin + pressCenterZ * cos;
        
        _capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "autofeederplanchet");
        UpdateMeshes();
    }

    public void UpdateMeshes()
    {
        if (_slot.Empty || _slot.Itemstack.Collectible is not ItemPlanchet itemPlanchet) return;

        // The scale is read before the shape check; a missing attribute yields 0, which squeezes
        // the drawn mesh to zero width in X and Z.
        _scaleXZ = itemPlanchet.Attributes["coinPress"]["scaleXZ"].AsFloat(0f);

        // When the helper returns true the rebuild stops here; UpdateMeshes itself is passed in as
        // the callback.
        if (CollectibleUtils.WaitUntilShapeLoaded(_slot.Itemstack, UpdateMeshes, true)) return;

        var mesh = itemPlanchet.GenMesh(_slot, _capi.ItemTextureAtlas, _pos);
        // A quarter turn about the X axis, followed by a scale about the block's center column to
        // 0.1 in X and Z and 0.6 in Y.
        mesh.Rotate(new Vec3f(0, 0, 0), GameMath.PIHALF, 0, 0);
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
        }, "unregister-AutofeederPlanchetRenderer");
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
        prog.ViewMatrix = rpi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rpi.CurrentProjectionMatrix;

        // Moves to the camera-relative block position plus the dock offset and 0.30 up, then
        // scales by _scaleXZ about the block's vertical center line.
        prog.ModelMatrix = ModelMat
            .Identity()
            .Translate(_pos.X - cameraPos.X + _offsetX, _pos.Y - cameraPos.Y + 0.30f, _pos.Z - cameraPos.Z + _offsetZ)
            .Translate(0.5f, 0, 0.5f)
            .Scale(_scaleXZ, 0.6f, _scaleXZ)
            .Translate(-0.5f, 0, -0.5f)
            .Values;

        // Each pass appends a 0.04 lift to the same matrix, so copy i sits i × 0.04 local units
        // up; the 0.6 Y scale makes that 0.024 blocks. A stack of 5 draws 5 copies, the top one
        // 0.16 local units up.
        for (int i = 0; i < Math.Min(23, _slot.Itemstack.StackSize); i++)
        {
            rpi.RenderMesh(_planchetMeshRef);
            prog.ModelMatrix = ModelMat
                .Translate(0, 0.04f, 0)
                .Values;
        }

        prog.Stop();
    }
}
