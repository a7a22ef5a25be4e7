/*
 * Draws ground-stored coin stacks with instancing: one coin mesh per stack, drawn once per coin
 * with per-instance light, position and rotation. Registering a storage first waits for the coin's
 * shape and design to load. A worker thread then builds and scales the mesh, lays out every
 * possible coin with seeded jitter, and packs nine floats per coin. The result is uploaded on the
 * main thread, but only if that same storage is still registered. Each frame binds the
 * instancedcoin shader, sets fog, ambient and camera uniforms, and draws as many instances as the
 * stack currently holds.
 */
using System.Collections.Concurrent;
using Coinage.Blocks;
using Coinage.Items;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Coinage.BlockEntityRenderers;

#nullable enable

internal class GroundStorageCoinStackRenderer : IRenderer
{
	private readonly ICoreClientAPI _capi;

	/// <summary>
	/// Entries start with only the storage, and MeshRef and Positions are filled in later by the
	/// main-thread upload task.
	/// </summary>
	private readonly ConcurrentDictionary<BlockPos, RenderData> _renderData = new();

	/// <summary>
	/// Reused each frame for the camera-relative block position uniform.
	/// </summary>
	private readonly Vec3f _relPos = new();

	public double RenderOrder => .5;
	public int RenderRange => 30;

	public GroundStorageCoinStackRenderer(ICoreClientAPI capi)
	{
		_capi = capi;
		// OnRenderFrame fetches the shader again by name whenever this instance has been disposed.
		_shaderProgram = _capi.Shader.GetProgramByName("instancedcoin")!;
		capi.Event.EnqueueMainThreadTask(() => { capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "coinstack-render"); }, "register-coinstack-renderer");
	}

	private struct RenderData
	{
		public BlockEntityGroundStorage Storage;
		public MeshRef? MeshRef;
		/// <summary>
		/// Base positions are in block units, followed by small jitter offsets and an angle in
		/// radians.
		/// </summary>
		public (float X, float Y, float Z, float OffsetX, float OffsetY, float OffsetZ, float Angle)[]? Positions;
	}

	public void RegisterStorage(BlockEntityGroundStorage storage)
	{
		if (storage == null) return;
		// Storages are registered even when no coin stack is present; such entries never receive a
		// mesh and are skipped when drawing.
		if (_renderData.ContainsKey(storage.Pos)) return;

		var entry = new RenderData { Storage = storage };
		_renderData[storage.Pos] = entry;
		PrepareMeshFor(storage);
	}

	public void UnregisterStorage(BlockEntityGroundStorage storage)
	{
		if (storage == null) return;
		if (_renderData.TryRemove(storage.Pos, out var data))
		{
			// The GPU mesh is disposed in a queued main-thread task.
			if (data.MeshRef != null)
				_capi.Event.EnqueueMainThreadTask(() =>
				{
					data.MeshRef.Dispose();
				}, "dispose-coinstack-meshref");
		}
	}

	/// <summary>
	/// Per-instance layout is 4 light floats, 3 position floats and sine/cosine of the angle, which
	/// is 36 bytes per instance.
	/// </summary>
	private const int FloatsPerInstance = 9;

	private IShaderProgram _shaderProgram;

	public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
	{
		if (_shaderProgram.Disposed)
			_shaderProgram = _capi.Shader.GetProgramByName("instancedcoin")!;
		if (_renderData.IsEmpty) return;

		_capi.Render.GlDisableCullFace();
		_capi.Render.GlToggleBlend(false);

		_shaderProgram.Use();
		// Binds the first block atlas texture to unit 0, matching the atlas used by GenMesh.
		_shaderProgram.BindTexture2D("tex", _capi.BlockTextureAtlas.Positions[0].atlasTextureId, 0);
		_shaderProgram.Uniform("rgbaFogIn", _capi.Render.FogColor);
		_shaderProgram.Uniform("rgbaAmbientIn", _capi.Render.AmbientColor);
		_shaderProgram.Uniform("fogMinIn", _capi.Render.FogMin);
		_shaderProgram.Uniform("fogDensityIn", _capi.Render.FogDensity);
		_shaderProgram.UniformMatrix("projectionMatrix", _capi.Render.CurrentProjectionMatrix);
		_shaderProgram.UniformMatrix("modelViewMatrix", _capi.Render.CameraMatrixOriginf);

		var camPos = _capi.World.Player.Entity.CameraPos;

		foreach (var (_, data) in _renderData)
		{
			var gs = data.Storage;
			if (gs == null) continue;
			var stack = gs.Inventory[0]?.Itemstack; //potential race here if stack GOES to 0 via another thread
			if (stack == null) continue;
			var sizeInStack = stack.StackSize;
			var meshRef = data.MeshRef;
			if (data.Positions == null) continue;

			// The stack size is the instance count, so only the first N generated placements are
			// drawn and coins appear in generation order.
			if (sizeInStack == 0) continue;
			if (meshRef == null || !meshRef.Initialized || meshRef.Disposed) continue;
			if (data.Positions.Length == 0) continue;

			var blockPos = gs.Pos;
			_relPos.X = (float)(blockPos.X - camPos.X);
			_relPos.Y = (float)(blockPos.Y - camPos.Y);
			_relPos.Z = (float)(blockPos.Z - camPos.Z);
			// Instance positions are block-local, so this per-storage uniform carries the block's
			// offset from the camera.
			_shaderProgram.Uniform("blockCamPos", _relPos);

			_capi.Render.RenderMeshInstanced(meshRef, sizeInStack);
		}

		_shaderProgram.Stop();
		_capi.Render.GlEnableCullFace();
		_capi.World.FrameProfiler.Mark("coinstacksFrame");
	}

	private void PrepareMeshFor(BlockEntityGroundStorage groundStorage)
	{
		var stack = groundStorage.Inventory[0]?.Itemstack;
		if (stack == null) return;
		var coinStackSettings = stack.ItemAttributes["coinStack"];
		if (coinStackSettings == null) return;
		// Missing settings default to one layer and a single row and column.
		var yMax = coinStackSettings["layers"].AsInt(1);
		var xzMax = (short)coinStackSettings["rowsAndCols"].AsInt(1);
		var spacingY = coinStackSettings["offsetY"].AsFloat(0f);
		// Seeding from the position's hash makes rebuilds at the same position repeat the same
		// layout.
		var seed = groundStorage.Pos.GetHashCode();

		// When the helper reports it is still waiting, this call stops, and the callback runs
		// PrepareMeshFor again later.
		if (CollectibleUtils.WaitUntilShapeAndDesignLoaded(stack, () => { PrepareMeshFor(groundStorage); }, true)) return;

		var collectible = stack.Collectible;
		var cms = collectible as IContainedMeshSource;
		if (cms == null) return;

		TyronThreadPool.QueueTask(() =>
		{
			var coinMesh = cms.GenMesh(new DummySlot(stack), _capi.BlockTextureAtlas, groundStorage.Pos);
			// Turns the mesh a quarter turn about X around the pivot (0, .5, 0).
			coinMesh.Rotate(new Vec3f(0, .5f, 0), MathF.PI / 2, 0, 0);
			//move by half width, and insert it in surface
			coinMesh.Translate(-.5f, -7f / 16f, 0);
			var thickness = collectible is ItemCoin ? .43f : .6f;
			// Scales X and Z by 19.2/64 = 0.3, and uses a thinner Y scale for ItemCoin than for
			// other collectibles.
			coinMesh.Scale(new Vec3f(0, 0, 0), 19.2f / 64, thickness, 19.2f / 64);

			var positions = GenerateCoinPlacements(yMax, xzMax, spacingY, seed);

			// The buffer is sized for full capacity; 3 rows and columns with 4 layers gives
			// 9*3*3*4 = 324 floats.
			coinMesh.CustomFloats = new CustomMeshDataPartFloat(FloatsPerInstance * xzMax * xzMax * yMax)
			{
				Instanced = true,
				InterleaveOffsets = [0, 16, 28], //4, 3, 2
				InterleaveSizes = [4, 3, 2],
				InterleaveStride = 36,
				StaticDraw = false
			};
			var valuesArray = coinMesh.CustomFloats.Values;
			var blockPos = groundStorage.Pos;
			var lightRGBsVec4 = _capi.World.BlockAccessor.GetLightRGBs(blockPos);

			var length = positions.Length;
			for (var i = 0; i < length; i++)
			{
				var (x, y, z, offsetX, offsetY, offsetZ, angle) = positions[i];
				var offset = i * FloatsPerInstance;
				valuesArray[offset + 0] = lightRGBsVec4.R;
				valuesArray[offset + 1] = lightRGBsVec4.G;
				valuesArray[offset + 2] = lightRGBsVec4.B;
				valuesArray[offset + 3] = lightRGBsVec4.A;
				valuesArray[offset + 4] = x + offsetX;
				valuesArray[offset + 5] = y + offsetY;
				valuesArray[offset + 6] = z + offsetZ;
				valuesArray[offset + 7] = (float)Math.Sin(angle);
				valuesArray[offset + 8] = (float)Math.Cos(angle);
			}

			// Marks how many floats are in use, which is all generated placements.
			coinMesh.CustomFloats.Count = length * FloatsPerInstance;

			_capi.Event.EnqueueMainThreadTask(() =>
			{
				// The upload is skipped if the storage was unregistered or replaced while the
				// worker ran, so a stale mesh is never stored.
				if (!_renderData.TryGetValue(groundStorage.Pos, out var registered) || registered.Storage != groundStorage) return;
				var meshRef = _capi.Render.UploadMesh(coinMesh);
				var entry = new RenderData
				{
					Storage = groundStorage,
					MeshRef = meshRef,
					Positions = positions
				};
				_renderData[groundStorage.Pos] = entry;
			}, "");
		}, "coinstackrenderer");
	}

	private static (float X, float Y, float Z, float OffsetX, float OffsetY, float OffsetZ, float Angle)[] GenerateCoinPlacements(int maxLayers, short rowsAndCols, float spacingY, int seed)
	{
		// The counters hold the current height of each cell, and every possible coin gets a
		// placement up front.
		var totalCoins = rowsAndCols * rowsAndCols * maxLayers;
		var counters = new int[rowsAndCols * rowsAndCols];
		var rnd = new Random(seed);

		float GetVariation(float maxDistance)
		{
			// Returns a value uniformly spread between -maxDistance and maxDistance.
			var variationOut = (float)(rnd.NextDouble() * maxDistance);
			if (rnd.NextDouble() > 0.5) variationOut *= -1;
			return variationOut;
		}

		// Layers share 16 sixteenths of height; 4 layers give 4 each, plus spacingY, divided by 16
		// to get blocks.
		var verticalSpacing = 16f / maxLayers;
		var positionOffset = 16f / rowsAndCols / 2;
		var dimensionOfSingleCell = 16f / rowsAndCols;
		const float MAX_HORIZONTAL_OFFSET = 0.00875f;
		const float MAX_VERTICAL_OFFSET = 0.001f;
		var outEffectivePositions = new (float X, float Y, float Z, float OffsetX, float OffsetY, float OffsetZ, float Angle)[totalCoins];
		for (var i = 0; i < totalCoins; i++)
		{
			// Normally picks the first lowest cell so columns fill evenly. About 40% of the time a
			// random cell is used instead, provided it is below maxLayers.
			var minValue = counters.Min();
			var indexOfMinValue = Array.IndexOf(counters, minValue);
			const int extraRotation = 4;
			var x = indexOfMinValue % rowsAndCols;
			var y = indexOfMinValue / rowsAndCols;
			var cX = rnd.Next(rowsAndCols);
			var cY = rnd.Next(rowsAndCols);
			var randomChoice = rnd.NextDouble() > 0.6 && counters[cX * rowsAndCols + cY] < maxLayers;
			// The index is split into x and y and then swapped, so finalX*rowsAndCols+finalY still
			// equals indexOfMinValue for the non-random choice.
			var finalX = randomChoice ? cX : y;
			var finalY = randomChoice ? cY : x;
			// Centres the coin in its cell; with 2 rows each cell is 8 wide, so finalX 1 gives
			// (8+4)/16 = 0.75.
			var posX = ((finalX * dimensionOfSingleCell) + positionOffset) / 16;
			var posZ = ((finalY * dimensionOfSingleCell) + positionOffset) / 16;
			var posY = (counters[finalX * rowsAndCols + finalY] * (verticalSpacing + spacingY)) / 16;
			counters[finalX * rowsAndCols + finalY]++;

			var varX = GetVariation(MAX_HORIZONTAL_OFFSET);
			var varZ = GetVariation(MAX_HORIZONTAL_OFFSET);
			var varY = GetVariation(MAX_VERTICAL_OFFSET);

			var ticksAngle = rnd.Next(0, 4);
			var chance = rnd.NextSingle();
			var chance2 = rnd.NextSingle();

			// Uses a multiple of 90 degrees; 30% of the time it adds 4 degrees, and otherwise
			// there is a 30% chance it subtracts 4.
			var angle = ticksAngle * 90;
			if (chance > .7) angle += extraRotation;
			else if (chance2 < .3) angle -= extraRotation;

			outEffectivePositions[i] = (posX, posY, posZ, varX, varY, varZ, angle * GameMath.DEG2RAD);
		}

		return outEffectivePositions;
	}

	public void Dispose()
	{
		// Renderer removal is queued to the main thread, while the meshes are disposed
		// immediately.
		_capi.Event.EnqueueMainThreadTask(() => { _capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque); }, "unregister-GroundStorageCoinStackRenderer");
		foreach (var (_, data) in _renderData)
		{
			data.MeshRef?.Dispose();
		}

		_renderData.Clear();
	}
}
