/*
 * Runs a coin press that holds a trussel, an anvil die and a stack of planchets, and turns one
 * planchet into a coin each time a full press cycle ends. Players fill or empty the slots by
 * clicking sections of the block, and the screw section drives a shared "compress" animation. The
 * client starts, reverses or resumes that animation locally and sends a packet to the server. The
 * server clamps the packet's speed, applies the matching effect (starting a creak-sound tick
 * listener, or stamping a coin on unscrew) and rebroadcasts the packet as an animation update that
 * every client replays. Squeeze progress comes from the animation's current frame and decides when
 * the server tick listener removes itself.
 */
using System.Text;
using Coinage.BlockEntityRenderers;
using Coinage.Blocks;
using Coinage.Classes.Enums;
using Coinage.Extensions;
using Coinage.Items;
using Coinage.Packets;
using Coinage.Systems;
using Coinage.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.Server;

namespace Coinage.BlockEntities;

internal class BECoinpress : BlockEntityContainer
{
	public override InventoryBase Inventory => _inventory;
	public override string InventoryClassName => "coinpress";
	
	/// <summary>
	/// Slot indices are fixed: 0 is the trussel, 1 the anvil die and 2 the planchets; the
	/// SlotModified handler in Initialize depends on index 2 being the planchet slot.
	/// </summary>
	private ItemSlot TrusselSlot => Inventory[0];
	private ItemSlot AnvilSlot => Inventory[1];
	public ItemSlot PlanchetSlot => Inventory[2];
	
	/// <summary>
	/// The id of the coinpress block entity
	/// </summary>
	public const string Identifier = "becoinpress";
	
	// Animation
	private readonly AnimationMetaData _compressAnimMeta = new AnimationMetaData()
	{
		Animation = AnimationId,
		Code = AnimationId,
		AnimationSpeed = AnimationSpeed,
		EaseOutSpeed = 0.5f,
		EaseInSpeed = 0.8f,
	};
	/// <summary>
	/// One string serves as both animation name and code, so activeAnimationsByAnimCode,
	/// GetAnimationState and StopAnimation all use the same key.
	/// </summary>
	private const string AnimationId = "compress";

	// Network
	internal const int PacketIdAnimUpdate = 1001;
	/// <summary>
	/// PacketIdAnimUpdate only travels from server to clients; these three go from client to
	/// server, and only start and unscrew have extra server effects in RecieveClientPacket.
	/// </summary>
	internal const int PacketIdScrewStart = 1002;
	internal const int PacketIdUnscrew = 1003;
	internal const int PacketIdScrewContinue = 1004;
	
	/// <summary>
	/// Also the highest speed the server accepts from a client packet; unscrewing runs at 0.75 of
	/// it, which is 1.5.
	/// </summary>
	public const float AnimationSpeed = 2f;
	/// <summary>
	/// Zero means no tick listener is registered; screw start checks this so repeated starts never
	/// stack listeners.
	/// </summary>
	private long listenerId;
	private bool squeezeSoundPlayed;

	/// <summary>
	/// Fraction of frames played, clamped to 0.1..1; for a 30-frame animation at frame 29, (29 + 1)
	/// / 30 gives 1.
	/// </summary>
	private double _squeezeProgress;
	private readonly InventoryGeneric _inventory;
	/// <summary>
	/// Set only from server updates: true while the animation is being stopped (unscrewing), false
	/// once it is started.
	/// </summary>
	public bool Reversing;
	
	// Client
	private BlockCoinpress? _ownBlock;
	private ICoreClientAPI? _capi;
	private MeshData meshMovable;
	/// <summary>
	/// Saved under "controlled"; when true, player clicks on the screw are ignored and coins are
	/// ejected away from the linked autofeeder.
	/// </summary>
	public bool IsControlledByNetwork;
	
	public BECoinpress() => _inventory = new InventoryGeneric(3, null, null);

	public bool CanMakeCoin => !TrusselSlot.Empty && !AnvilSlot.Empty && !PlanchetSlot.Empty &&
	                           TrusselSlot.Itemstack.GetCoinDesignId().HasValue;
	/// <summary>
	/// Relies on the block having BEBehaviorAnimatable; the null-forgiving operator assumes it
	/// exists.
	/// </summary>
	private BlockEntityAnimationUtil _animUtil => GetBehavior<BEBehaviorAnimatable>()!.animUtil;
	/// <summary>
	/// Counts as active if the util has registered the code or the animator reports the state as
	/// running, so either source keeps the items locked.
	/// </summary>
	private bool CompressAnimActive => _animUtil != null && (_animUtil.activeAnimationsByAnimCode.ContainsKey(AnimationId) ||
	                                                          _animUtil.animator?.GetAnimationState(AnimationId)?.Active == true);

	/// <summary>
	/// True on the last frame; with 30 frames that is CurrentFrame &gt;= 29.
	/// </summary>
	private bool CompressAnimFinished
	{
		get
		{
			var anim = _animUtil?.animator.GetAnimationState(AnimationId);
			return anim.CurrentFrame >= anim.Animation.QuantityFrames - 1;
		}
	}
	
	/// <summary>
	/// Screwing is also allowed while the animation is paused at speed 0, as cancel and long holds
	/// leave it.
	/// </summary>
	internal bool CanScrew => !CompressAnimActive || _compressAnimMeta.AnimationSpeed == 0;
	internal bool CanUnscrew => CompressAnimFinished;
	public bool CanFillRemoveItems => !CompressAnimActive;
	
	private CoinpressPlanchetRenderer? _planchetRenderer;
	
	public override void Initialize(ICoreAPI api)
	{
		base.Initialize(api);
		
		_ownBlock = Block as BlockCoinpress;
		_capi = api as ICoreClientAPI;
		
		// Client renderer
		var cache = api.ModLoader.GetModSystem<CoinageMeshCacheSystem>();

		if (_ownBlock != null)
		{
			var shape = Shape.TryGet(api, "coinage:shapes/block/coinpress/movable.json");
			// The key uses only the variant ending, so every press of the same variant shares one
			// cached movable mesh.
			var key = "coinpress-movable-" + _ownBlock.Code.EndVariant();

			if (api.IsClientSide())
			{
				if (!cache.TryGetMesh(key, out meshMovable))
				{
					_capi!.Tesselator.TesselateShape(_ownBlock, shape, out meshMovable,
						new Vec3f(0.0f, _ownBlock.Shape.rotateY, 0.0f));
					cache.SetMesh(key, meshMovable);
				}

				_animUtil.InitializeAnimator($"coinpress-{Pos}", shape, null,
					new Vec3f(0, _ownBlock.Shape.rotateY, 0));
			}

			else
			{
				// The server never tesselates, so the shape must be prepared for animation here
				// before the server animator can use it.
				shape.InitForAnimations(api.Logger, "shapes/block/coinpress/movable.json");
				_animUtil.InitializeAnimatorServer($"coinpress-{Pos}", shape);
			}
		}
		
		// Planchet renderer
		if (Api.IsClientSide())
		{
			_planchetRenderer = new CoinpressPlanchetRenderer(_capi!, PlanchetSlot, Pos);
			// Planchet meshes are rebuilt only when slot 2 changes; other slot changes do not
			// affect what this renderer draws.
			Inventory.SlotModified += i => {
				if (i == 2) _planchetRenderer.UpdateMeshes();
			};
		}
	}
	
	// Interactions
	// ------------

	public bool OnBlockInteractStart(IPlayer byPlayer, EnumCoinpressSection section, bool firstEvent)
	{
		// On the server every call counts as a first event; InteractScrew then returns true there
		// without acting, because the server reacts only to packets.
		firstEvent |= Api.Side == EnumAppSide.Server;
		
		// When the press is network-controlled a screw click matches none of the branches and
		// returns false.
		if (section is EnumCoinpressSection.Screw && !IsControlledByNetwork)
			return InteractScrew(firstEvent);

		else if (section == EnumCoinpressSection.Stamp)
			return InteractStamp(byPlayer);

		else if (section == EnumCoinpressSection.Planchets)
			return InteractPlanchets(byPlayer);

		else if (section == EnumCoinpressSection.Base)
			return InteractBase(byPlayer);
		
		return false;
	}

	/// <summary>
	/// Handles three cases in order: start when idle, unscrew when on the last frame, resume when
	/// paused. Because unscrew is tested before resume, a press paused on its last frame (after a
	/// hold of 2.8 s or more) is unscrewed by the next click rather than resumed.
	/// </summary>
	private bool InteractScrew(bool firstEvent)
	{
		if (Api.IsServerSide())
			return true;

		if (!CompressAnimActive && firstEvent)
		{
			_compressAnimMeta.AnimationSpeed = AnimationSpeed;
			_animUtil.StartAnimation(_compressAnimMeta);
			squeezeSoundPlayed = false;

			(Api as ICoreClientAPI)!.Network.SendBlockEntityPacket(Pos, PacketIdScrewStart,
				new CoinpressAnimPacket
				{
					AnimationActive = true,
					AnimationSpeed = AnimationSpeed
				});
			return true;
		}
			
		if (CanUnscrew && firstEvent)
		{
			_compressAnimMeta.AnimationSpeed = AnimationSpeed * 0.75f;
			_animUtil.StopAnimation(AnimationId);
			
			(Api as ICoreClientAPI)!.Network.SendBlockEntityPacket(Pos, PacketIdUnscrew,
				new CoinpressAnimPacket
			{
				AnimationActive = false,
				AnimationSpeed = AnimationSpeed * 0.75f
			});
			
			return true;
		}
			
		// Speed 0 is the paused state left by cancel or stop; this resumes at full speed.
		if (_compressAnimMeta.AnimationSpeed == 0)
		{
			_compressAnimMeta.AnimationSpeed = AnimationSpeed;
			
			(Api as ICoreClientAPI)!.Network.SendBlockEntityPacket(Pos, PacketIdScrewContinue,
				new CoinpressAnimPacket
			{
				AnimationActive = true,
				AnimationSpeed = AnimationSpeed
			});
			return true;
		}

		return false;
	}

	private bool InteractStamp(IPlayer player)
	{
		if (!CanFillRemoveItems) return false;
		
		var playerSlot = player.InventoryManager.ActiveHotbarSlot;
		var itemstack = playerSlot.Itemstack;

		// A filled slot is always emptied, whatever the player holds; an empty slot accepts only a
		// trussel that carries a coin design id.
		if (!TrusselSlot.Empty)
		{
			var slot = player.GetBestSuitedInventorySlot(_inventory, TrusselSlot);
			
			TrusselSlot.TryPutIntoOrDrop(slot, Api.World, Pos.ToVec3d(), null, 1);
			MarkDirty(true);
		}
		else if (itemstack?.Collectible is ItemTrussell)
		{
			if (!itemstack.GetCoinDesignId().HasValue)
			{
				(Api as ICoreClientAPI)?.TriggerIngameError(this, "missingcoinid", LangUtils.Get("missing-coin-id"));
				return false;
			}
			
			playerSlot.TryPutInto(Api.World, TrusselSlot);
			MarkDirty(true);
		}

		return true;
	}
	
	private bool InteractPlanchets(IPlayer player)
	{
		if (!CanFillRemoveItems) return false;

		var playerSlot = player.InventoryManager.ActiveHotbarSlot;
		var itemstack = playerSlot.Itemstack;
		
		if (!PlanchetSlot.Empty)
		{
			var slot = player.GetBestSuitedInventorySlot(_inventory, PlanchetSlot);
			
			// Moves the whole planchet stack, unlike the single trussel or die.
			PlanchetSlot.TryPutIntoOrDrop(slot, Api.World, Pos.ToVec3d(), null, PlanchetSlot.StackSize);
			MarkDirty(true);
		}
		else if (itemstack?.Collectible is ItemPlanchet)
		{
			playerSlot.TryPutInto(Api.World, PlanchetSlot);
			MarkDirty(true);
		}

		return true;
	}
	
	private bool InteractBase(IPlayer player)
	{
		if (!CanFillRemoveItems) return false;

		var playerSlot = player.InventoryManager.ActiveHotbarSlot;
		var itemstack = playerSlot.Itemstack;
		
		if (!AnvilSlot.Empty)
		{
			var slot = player.GetBestSuitedInventorySlot(_inventory, AnvilSlot);

			AnvilSlot.TryPutIntoOrDrop(slot, Api.World, Pos.ToVec3d(), null, 1);
			MarkDirty(true);
		}
		else if (itemstack?.Collectible is ItemAnvilDie)
		{
			playerSlot.TryPutInto(Api.World, AnvilSlot);
			MarkDirty(true);
		}
		
		return true;
	}

	/// <summary>
	/// Keeps the hold going while the animation runs and for less than 3 seconds, updating squeeze
	/// progress on each step.
	/// </summary>
	public bool OnBlockInteractStep(float secondsUsed, IPlayer byPlayer, EnumCoinpressSection section)
	{
		if (section is not EnumCoinpressSection.Screw)
			return false;

		var anim = _animUtil.animator.GetAnimationState(AnimationId);
		if (anim != null) UpdateSqueezeProgress(anim);

		return CompressAnimActive && secondsUsed < 3;
	}

	/// <summary>
	/// Combines the trussel's design id with the planchet's shape id. The coin item code is the
	/// planchet's code with its first dash-separated part replaced by "coin", so "planchet-copper"
	/// would give "coin-copper".
	/// </summary>
	public void StampCoin(IPlayer byPlayer)
	{
		if (!CanMakeCoin)
			return;
		
		var world = Api.World;
		long coinId = TrusselSlot.Itemstack.GetCoinDesignId().Value;

		// Removes exactly one planchet per coin.
		var usedPlanchet = PlanchetSlot.TakeOut(1);
		
		// Coin output
		var coinItemStack = new ItemStack(world.GetItem(usedPlanchet.Collectible.CodeWithPart("coin", 0)));
		CollectibleUtils.SetCoinShapeId(coinItemStack, usedPlanchet.GetCoinShapeId().Value);
		coinItemStack.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, coinId);
		
		SpawnCoinInBestSpot(byPlayer, coinItemStack);
		
		// Durability damage
		AnvilSlot.Itemstack.Collectible.DamageItem(world, byPlayer?.Entity!, AnvilSlot);
		TrusselSlot.Itemstack.Collectible.DamageItem(world, byPlayer?.Entity!, TrusselSlot);

		// Mark dirty
		world.PlaySoundAt("coinage:sounds/coindrop-2", Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 32f, 0.5f);
		MarkDirty(true);
	}
	
	/// <summary>
	/// Picks an ejection velocity. Under network control it looks for a horizontal neighbour
	/// autofeeder linked to this press and ejects on the opposite side; if none matches, speed
	/// stays null. Otherwise it ejects toward the player, or at random within ±0.025 per axis when
	/// there is no player.
	/// </summary>
	private void SpawnCoinInBestSpot(IPlayer? player, ItemStack coinStack)
	{
		var world = Api.World;
		var rand = world.Rand;
		
		Vec3d? speed = null;

		if (IsControlledByNetwork)
		{
			foreach (var dir in BlockFacing.HORIZONTALS)
			{
				var pressInPlace = world.BlockAccessor.GetBlockEntity<BECoinpressAutofeeder>(Pos.Copy().Offset(dir));

				if (pressInPlace?.Coinpress == this)
				{
					var direction = dir.Opposite;
					// Dividing the unit normal by 20 gives 0.05 blocks per tick along the chosen
					// axis.
					speed = new Vec3d(direction.Normalf.X / 20f, 0.05, direction.Normalf.Z / 20f);
					break;
				}
			}
		}
		else if (player != null)
		{
			var direction = player.Entity.Pos.AsBlockPos.FacingFrom(Pos);
			speed = new Vec3d(direction.Normalf.X / 20f, 0.05, direction.Normalf.Z / 20f);
		}
		else
		{
			speed = new Vec3d((rand.NextDouble() - 0.5) / 20, 0.05, (rand.NextDouble() - 0.5) / 20);
		}

		world.SpawnItemEntity(coinStack, Pos.ToVec3d().AddCopy(new Vec3d(0.5, 0.5, 0.5)), speed);
	}
	
	/// <summary>
	/// A hold of 2.8 s or more snaps the animation to its last frame and pauses it at speed 0,
	/// which makes CanUnscrew true for the next click. Only the server broadcasts this.
	/// </summary>
	public void OnBlockInteractStop(float secondsUsed, IPlayer byPlayer)
	{
		var anim = _animUtil.animator.GetAnimationState(AnimationId);
		UpdateSqueezeProgress(anim);
		
		if (!CompressAnimActive) return;
		
		if (secondsUsed >= 2.8f)
		{
			_compressAnimMeta.AnimationSpeed = 0;
			anim.CurrentFrame = anim.Animation.QuantityFrames - 1;
			
			(Api as ICoreServerAPI)?.Network.BroadcastBlockEntityPacket(Pos, PacketIdAnimUpdate, new CoinpressAnimPacket
			{
				AnimationActive = true,
				AnimationSpeed = 0
			});
		}
	}

	private void UpdateSqueezeProgress(RunningAnimation? anim)
	{
		if (anim == null || !CanMakeCoin)
			return;

		// The +1 lets the last frame reach exactly 1, which is the value that stops the server
		// tick listener.
		_squeezeProgress = GameMath.Clamp((anim.CurrentFrame + 1) / (float)anim.Animation.QuantityFrames, 0.1f, 1);
	}
	
	/// <summary>
	/// Pauses the animation where it stands; InteractScrew's third case resumes it.
	/// </summary>
	public bool OnBlockInteractCancel(float secondsUsed, IPlayer byPlayer)
	{
		var anim = _animUtil.animator.GetAnimationState(AnimationId);
		UpdateSqueezeProgress(anim);
		
		if (CompressAnimActive)
		{
			_compressAnimMeta.AnimationSpeed = 0;
			
			(Api as ICoreServerAPI)?.Network.BroadcastBlockEntityPacket(Pos, PacketIdAnimUpdate, new CoinpressAnimPacket
			{
				AnimationActive = true,
				AnimationSpeed = 0
			});
		}
		
		return true;
	}

	/// <summary>
	/// Plays the creak once per screw start while progress is below 1, and unregisters itself once
	/// progress reaches exactly 1.
	/// </summary>
	private void OnTick100msServer(float dt)
	{
		if (Api.Side == EnumAppSide.Server && _squeezeProgress < 1)
		{
			if (!squeezeSoundPlayed)
			{
				Api.World.PlaySoundAt("sounds/block/creak/woodcreak_2.ogg", Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5,
					null, true, 32f, 1f);
				squeezeSoundPlayed = true;
			}
		}

		if (_squeezeProgress == 1)
		{
			UnregisterGameTickListener(listenerId);
			listenerId = 0;
		}
	}
	
	// Networking
	// ----------
	
	public void RecieveClientPacket(IPlayer fromPlayer, int packetId, CoinpressAnimPacket packet)
	{
		// Unscrewing only completes a press that is fully squeezed down
		if (packetId == PacketIdUnscrew &&
		    !(_animUtil.activeAnimationsByAnimCode.ContainsKey(AnimationId) && CanUnscrew))
			return;

		// A speed outside 0..2 (NaN included, since its comparisons are false) is replaced by 2
		// before it reaches the shared metadata or the broadcast.
		if (!(packet.AnimationSpeed >= 0 && packet.AnimationSpeed <= AnimationSpeed))
			packet.AnimationSpeed = AnimationSpeed;

		// Set animation metadata
		_compressAnimMeta.AnimationSpeed = packet.AnimationSpeed;

		// Perform server-side effects
		switch (packetId)
		{
			case PacketIdScrewStart:
				_animUtil.StartAnimation(_compressAnimMeta);
				squeezeSoundPlayed = false;

				if (listenerId == 0)
				{
					// Registers the 100 ms listener only if none is running.
					listenerId = RegisterGameTickListener(OnTick100msServer, 100);
				}
				break;
			case PacketIdUnscrew:
				_animUtil.StopAnimation(AnimationId);
				// The coin is made on the server when the unscrew is accepted.
				StampCoin(fromPlayer);
				break;
		}
		
		// Replication
		(Api as ICoreServerAPI)?.Network.BroadcastBlockEntityPacket(Pos, PacketIdAnimUpdate, packet);
	}

	public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetId, byte[] data)
	{
		var deserializedPacket = SerializerUtil.Deserialize<CoinpressAnimPacket>(data);
		RecieveClientPacket(fromPlayer, packetId, deserializedPacket);
		
		base.OnReceivedClientPacket(fromPlayer, packetId, data);
	}

	public override void OnReceivedServerPacket(int packetid, byte[] data)
	{
		// Clients start the animation on an active update and play a creak only if it was not
		// already running; an inactive update stops it and marks it as reversing.
		if (packetid == PacketIdAnimUpdate)
		{
			var deserialized = SerializerUtil.Deserialize<CoinpressAnimPacket>(data);
			
			_compressAnimMeta.AnimationSpeed = deserialized.AnimationSpeed;
			if (deserialized.AnimationActive)
			{
				if (!CompressAnimActive)
				{
					Api.World.PlaySoundAt("sounds/block/creak/woodcreak_2.ogg", 
						Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, 
						null, false, 32f, 1f);
				}
				
				Reversing = false;
				_animUtil.StartAnimation(_compressAnimMeta);
			}
			else
			{
				Api.World.PlaySoundAt("sounds/block/creak/woodcreak_1.ogg", 
					Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, 
					null, true, 32f, 1f);
				
				Reversing = true;
				_animUtil.StopAnimation(AnimationId);
			}
		}
		
		base.OnReceivedServerPacket(packetid, data);
	}

	/// <summary>
	/// The movable mesh is added only when the base call returns false; returning false keeps the
	/// block's default mesh as well.
	/// </summary>
	public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
	{
		if (!base.OnTesselation(mesher, tessThreadTesselator))
			mesher.AddMeshData(meshMovable);

		return false;
	}
	
	public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
	{
		base.FromTreeAttributes(tree, worldForResolving);
		IsControlledByNetwork = tree.GetBool("controlled", false);
	}

	public override void ToTreeAttributes(ITreeAttribute tree)
	{
		base.ToTreeAttributes(tree);
		tree.SetBool("controlled", IsControlledByNetwork);
	}
	
	public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
	{
		// Clears any earlier text, so only the press's own status lines are shown.
		dsc.Clear();

		if (CanMakeCoin)
			dsc.AppendLine(LangUtils.Get("coinpress-ready"));

		if (!TrusselSlot.Empty)
		{
			dsc.AppendLine(TrusselSlot.Itemstack.Collectible.GetHeldItemName(TrusselSlot.Itemstack));
		}
		else
		{
			dsc.AppendLine(LangUtils.Get("missing-trussel"));
		}

		if (!PlanchetSlot.Empty)
		{ 
			dsc.AppendLine(LangUtils.Get("contents-count", PlanchetSlot.Itemstack.StackSize,
				PlanchetSlot.Itemstack.Collectible.GetHeldItemName(PlanchetSlot.Itemstack)));
		}
		else
		{
			dsc.AppendLine(LangUtils.Get("missing-planchets"));
		}
		
		if (AnvilSlot.Empty)
		{
			dsc.AppendLine(LangUtils.Get("missing-anvil"));
		}

		// Nerdiness, ignore these.
		if (forPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative)
		{
			dsc.AppendLine("controlled: " + IsControlledByNetwork);
		}
	}

	/// <summary>
	/// The client renderer is disposed when the block is removed or unloaded; on the server it is
	/// null.
	/// </summary>
	public override void OnBlockRemoved()
	{
		base.OnBlockRemoved();
		_planchetRenderer?.Dispose();
	}
	
	public override void OnBlockUnloaded()
	{
		base.OnBlockUnloaded();
		_planchetRenderer?.Dispose();
	}
}
