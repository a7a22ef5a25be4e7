/*
 * Draws the coins held by display stands in the opaque pass, baking each stand's coins into one
 * textured mesh. Stands are tracked by block position through register, update and unregister
 * calls. Each change rebuilds a compound mesh from the filled slots that can supply a contained
 * mesh. Each coin is placed at its selection box and turned to the stand's angle, and the new mesh
 * replaces the stand's previous GPU mesh. Each frame sets up the standard shader once and draws
 * every stored mesh relative to the camera, and disposing frees all meshes.
 */
using System.Collections.Concurrent;
using Coinage.BlockEntities;
using Coinage.Blocks;
using Coinage.Database.Entities;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Coinage.BlockEntityRenderers;

#nullable enable

internal class DisplayShelfCoinRenderer : IRenderer
{
	private readonly ICoreClientAPI _capi;

	/// <summary>
	/// Entries are keyed by block position, and an entry keeps a null MeshRef until a build yields
	/// at least one coin mesh.
	/// </summary>
	private readonly ConcurrentDictionary<BlockPos, RenderData> _renderData = new();
	/// <summary>
	/// Reused every frame instead of allocating a matrix per stand; Identity resets it before each
	/// use.
	/// </summary>
	private readonly Matrixf ModelMat = new();
	public double RenderOrder => .5;
	public int RenderRange => 30;

	public DisplayShelfCoinRenderer(ICoreClientAPI capi)
	{
		_capi = capi;
		// Registration runs as a queued main-thread task, so drawing starts only once that task
		// has run.
		capi.Event.EnqueueMainThreadTask(() => { capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "coinshelf-render"); }, "register-DisplayShelfCoinRenderer");
	}

	private struct RenderData
	{
		public BEDisplayStand Storage;
		public MultiTextureMeshRef? MeshRef;
	}

	public void RegisterStorage(BEDisplayStand storage)
	{
		if (storage == null) return;
		// Stands that are already tracked or hold nothing are ignored, so an empty stand never
		// gets an entry.
		if (_renderData.ContainsKey(storage.Pos) || storage.Inventory.Empty) return;
		var entry = new RenderData { Storage = storage };
		_renderData[storage.Pos] = entry;
		PrepareMeshesFor(storage);
	}

	public void UpdateStorage(BEDisplayStand storage)
	{
		if (storage == null) return;
		// An unknown stand goes through RegisterStorage, which still skips it while empty. A known
		// stand that has become empty is dropped and its mesh freed.
		if (_renderData.TryGetValue(storage.Pos, out _))
		{
			if (storage.Inventory.Empty)
			{
				UnregisterStorage(storage);
				return;
			}

			PrepareMeshesFor(storage);
		}
		else
			RegisterStorage(storage);
	}

	public void UnregisterStorage(BEDisplayStand storage)
	{
		if (storage == null) return;
		if (!_renderData.TryRemove(storage.Pos, out var data)) return;
		data.MeshRef?.Dispose();
	}

	private void PrepareMeshesFor(BEDisplayStand storage)
	{
		if (storage.Inventory.Empty) return;
		if (storage.Block is not BlockDisplayStand) return;
		// There is one matrix per slot index, and slots beyond the available selection boxes get
		// null and are skipped below.
		var transformationMatrices = GenTransformationMatrices(storage);
		MeshData? compoundMesh = null;

		for (var i = 0; i < storage.Inventory.Count && i < transformationMatrices.Length; i++)
		{
			var matrix = transformationMatrices[i];
			var slot = storage.Inventory[i];
			if (slot.Empty || matrix == null) continue;
			if (slot.Itemstack.Item is not IContainedMeshSource cms) continue;
			// Works on a clone so the transforms below leave the mesh returned by GenMesh
			// untouched.
			var mesh = cms.GenMesh(slot, _capi.ItemTextureAtlas, storage.Pos).Clone();
			var t = slot.Itemstack.ItemAttributes[BEDisplayStand.AttributeTransformCode].AsModelTransform();
			if (t != null)
			{
				mesh.ModelTransform(t);
				var shape = slot.Itemstack.GetCoinShape();
				if (shape is not null)
				{
					var bounds = shape.ShapeBounds;
					// Lowers the coin by how far its shape's top sits below the grid maximum; a
					// gap of 2 moves it down 0.016 blocks.
					var distFromBottom = Constants.GridSquaresMax - bounds.Y2;
					mesh.ModelTransform(new ModelTransform { Translation = new FastVec3f(0, -0.008f * distFromBottom, 0) });
				}
			}

			mesh.MatrixTransform(matrix);
			// The first mesh becomes the compound, and later meshes are appended and their own
			// data disposed.
			if (compoundMesh == null)
				compoundMesh = mesh;
			else
			{
				compoundMesh.AddMeshData(mesh);
				mesh.Dispose();
			}
		}

		// If no slot produced a mesh, the entry keeps whatever MeshRef it already had.
		if (compoundMesh == null) return;
		var meshRef = _capi.Render.UploadMultiTextureMesh(compoundMesh);
		compoundMesh.Dispose();
		// Needs the position to be registered, since the indexer throws otherwise. The old GPU
		// mesh is disposed only after the new entry is stored, so the dictionary never holds a
		// disposed reference.
		var disposableMeshRef = _renderData[storage.Pos].MeshRef;
		_renderData[storage.Pos] = new RenderData { Storage = storage, MeshRef = meshRef };
		disposableMeshRef?.Dispose();
	}

	public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
	{
		if (_renderData.IsEmpty) return;

		// Culling stays off for the draw so coin faces show from both sides, and it is re-enabled
		// after the loop.
		_capi.Render.GlDisableCullFace();

		var rapi = _capi.Render;
		var camPos = _capi.World.Player.Entity.CameraPos;
		rapi.GlDisableCullFace();
		rapi.GlToggleBlend(true);

		// Setup for full block lit shader
		var prog = rapi.StandardShader;
		prog.Use();
		prog.ViewMatrix = rapi.CameraMatrixOriginf;
		prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
		prog.ExtraGlow = 0;
		prog.RgbaAmbientIn = rapi.AmbientColor;
		prog.RgbaFogIn = rapi.FogColor;
		prog.FogMinIn = rapi.FogMin;
		prog.FogDensityIn = rapi.FogDensity;
		prog.RgbaTint = ColorUtil.WhiteArgbVec;
		prog.DontWarpVertices = 0;
		prog.AddRenderFlags = 0;
		prog.ExtraGodray = 0.0f;
		prog.NormalShaded = 1;

		// Every stand mesh samples the first item atlas texture, the atlas passed to GenMesh.
		rapi.BindTexture2d(_capi.ItemTextureAtlas.AtlasTextures[0].TextureId);

		foreach (var (pos, data) in _renderData)
		{
			var mesh = data.MeshRef;
			if (mesh == null) continue;
			var lightRgba = _capi.World.BlockAccessor.GetLightRGBs(pos.X, pos.InternalY, pos.Z);
			prog.RgbaLightIn = lightRgba;
			// The view matrix is camera-origin based, so each stand is translated by its position
			// minus the camera position.
			prog.ModelMatrix = ModelMat.Identity()
				.Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
				.Values;
			rapi.RenderMultiTextureMesh(mesh, "tex");
		}

		prog.Stop();
		_capi.Render.GlEnableCullFace();
		_capi.World.FrameProfiler.Mark("coinshelvesFrame");
	}

	private static float[][] GenTransformationMatrices(BEDisplayStand storage)
	{
		var matrices = new float[storage.Inventory.Count][];
		// Selection boxes from SelBoxOffset onward map to slots in order.
		var selections = storage.SelBoxes.Skip(storage.SelBoxOffset).ToArray();
		for (var i = 0; i < storage.Inventory.Count && i < selections.Length; i++)
		{
			var selection = selections[i];
			// Targets the box's centre in X and Z at its bottom; a box spanning X 0.2 to 0.4 gives
			// 0.3.
			var move = new Vec3f((selection.X1 + selection.X2) / 2, selection.Y1, (selection.Z1 + selection.Z2) / 2);
			// The offset is rotated by the stand's angle, and the item is then turned about the
			// block's centre column, so both placement and facing follow the stand.
			move = new Matrixf().RotateY(storage.MeshAngleRad).TransformVector(move.ToVec4f(0)).XYZ;
			var mat = new Matrixf().Identity();
			mat = mat
				.Translate(move.X, move.Y, move.Z)
				.Translate(.5f, 0, .5f)
				.RotateY(storage.MeshAngleRad)
				.Translate(-.5f, 0, -.5f);

			matrices[i] = mat.Values;
		}

		return matrices;
	}

	public void Dispose()
	{
		// Unregistering is queued to the main thread, while the GPU meshes are freed right away.
		_capi.Event.EnqueueMainThreadTask(() => { _capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque); }, "unregister-DisplayShelfCoinRenderer");
		foreach (var (_, data) in _renderData)
		{
			data.MeshRef?.Dispose();
		}

		_renderData.Clear();
	}
}
