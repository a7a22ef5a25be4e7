/*
 * Draws a wheel mesh that spins in step with a mechanical power consumer. The mesh is uploaded
 * once in the constructor and never rebuilt. Each frame reads the consumer's current angle and
 * turns the wheel about the vertical axis through the block center before drawing it with the
 * block atlas.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace Coinage.BlockEntityRenderers;

class AutofeederWheelRenderer : IRenderer
{
    readonly BEBehaviorMPConsumer _mechPowerConsumer;
    readonly ICoreClientAPI _api;
    readonly MeshRef _wheelMeshRef;
    readonly BlockPos _pos;
    readonly Matrixf ModelMat = new();

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    public AutofeederWheelRenderer(ICoreClientAPI api, BlockPos pos, MeshData meshData, BEBehaviorMPConsumer mechPowerConsumer)
    {
        _api = api;
        _pos = pos;
        _mechPowerConsumer = mechPowerConsumer;
        // The reference is readonly, so this upload is the only mesh this renderer ever draws.
        _wheelMeshRef = api.Render.UploadMesh(meshData);
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "coinpressautofeeder");
    }

    public void Dispose()
    {
        _api.Event.EnqueueMainThreadTask(() =>
        {
            _api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        }, "unregister-AutofeederWheelRenderer");
        // The mesh is freed at once, while unregistration waits for the main thread, so a frame
        // drawn in between hits the Disposed check.
        _wheelMeshRef.Dispose();
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (_wheelMeshRef is null || !_wheelMeshRef.Initialized || _wheelMeshRef.Disposed) return;

        var rpi = _api.Render;
        var cameraPos = _api.World.Player.Entity.CameraPos;

        rpi.GlDisableCullFace();
        rpi.GlToggleBlend(true);

        var prog = rpi.PreparedStandardShader(_pos.X, _pos.Y, _pos.Z);
        prog.Tex2D = _api.BlockTextureAtlas.AtlasTextures[0].TextureId;
        // The angle is negated, so the wheel turns about Y opposite to the sign of AngleRad.
        // Moving to the center before rotating and back afterwards keeps the pivot at the block's
        // middle.
        prog.ModelMatrix = ModelMat
            .Identity()
            .Translate(_pos.X - cameraPos.X, _pos.Y - cameraPos.Y, _pos.Z - cameraPos.Z)
            .Translate(0.5f, 0, 0.5f) // Rotate properly around its own axis
            .RotateY(-_mechPowerConsumer.AngleRad)
            .Translate(-0.5f, 0, -0.5f)
            .Values;
        prog.ViewMatrix = rpi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rpi.CurrentProjectionMatrix;

        rpi.RenderMesh(_wheelMeshRef);

        prog.Stop();
    }
}
