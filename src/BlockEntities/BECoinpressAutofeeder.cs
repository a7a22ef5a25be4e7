/*
 * Drives an adjacent coinpress from a mechanical power network. On initialization it finds the
 * press on the side opposite its own "side" variant. On the client it tesselates and caches belt
 * and gear meshes and creates wheel and planchet renderers. When the mechanical consumer behavior
 * reports a connection, the press is flagged as network-controlled and a server listener ticks
 * once a second. Each tick schedules at most one delayed callback, which either unscrews the press
 * or feeds planchets into an empty press slot and starts the screw animation at a speed scaled by
 * the network. Disconnecting, unloading or removal cancel the listener and any pending callback.
 */
using System.Text;
using Coinage.Blocks;
using Coinage.BlockEntityRenderers;
using Coinage.Extensions;
using Coinage.Items;
using Coinage.Packets;
using Coinage.Systems;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace Coinage.BlockEntities;

internal class BECoinpressAutofeeder : BlockEntityContainer
{
    public const string Identifier = "bepressautofeed";

    public override InventoryBase Inventory => _inventory;
    /// <summary>
    /// The single slot, index 0, holds the planchets waiting to be fed into the press.
    /// </summary>
    ItemSlot PlanchetSlot => Inventory[0];
    public override string InventoryClassName => "coinpressautofeeder";

    readonly InventoryGeneric _inventory;

    BlockCoinpressAutofeeder? _ownBlock;
    ICoreClientAPI? _capi;
    /// <summary>
    /// 0 means no tick listener is registered; HandleNetworkConnected checks this before
    /// registering another one.
    /// </summary>
    long _tickListenerId;
    /// <summary>
    /// Nonzero while a delayed unscrew or feed callback is pending; AnimationTick schedules nothing
    /// while it is set, so only one such step runs at a time.
    /// </summary>
    long _stampCallbackId;
    /// <summary>
    /// Makes repeated connect notifications a no-op until a disconnect clears it.
    /// </summary>
    bool connected;

    AutofeederWheelRenderer? wheelRenderer;
    AutofeederPlanchetRenderer? planchetRenderer;
    BEBehaviorMPConsumer? MechPowerConsumer;
    CoinageMeshCacheSystem? meshCacheSystem;

    MeshData? _meshGears;
    MeshData? _meshBelts;
    public BECoinpress? Coinpress;

    public BECoinpressAutofeeder()
    {
        _inventory = new InventoryGeneric(1, null, null);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        _ownBlock = Block as BlockCoinpressAutofeeder;
        _capi = api as ICoreClientAPI;
        meshCacheSystem = api.ModLoader.GetModSystem<CoinageMeshCacheSystem>();
        // Must run after _ownBlock is set above, because the lookup reads its "side" variant.
        CheckForAdjacentCoinpress(api);

        if (api.IsClientSide())
        {
            var shape = Shape.TryGet(api, new AssetLocation(Constants.ModDomain, "shapes/block/autofeeder/belts.json"));
            // The cache key includes the side variant, so each orientation is tesselated once and
            // then shared by every autofeeder facing that way; the mesh is rotated by the block
            // shape's rotateY.
            var cacheBeltShapeKey = "autofeeder-belts-" + _ownBlock!.Variant["side"];
            if (!meshCacheSystem.TryGetMesh(cacheBeltShapeKey, out _meshBelts))
            {
                _capi.Tesselator.TesselateShape(_ownBlock, shape!, out _meshBelts, new Vec3f(0, _ownBlock.Shape.rotateY, 0));
                meshCacheSystem.SetMesh(cacheBeltShapeKey, _meshBelts);
            }

            var gShape = Shape.TryGet(api, new AssetLocation(Constants.ModDomain, "shapes/block/autofeeder/gears.json"));
            var cacheGearKey = "autofeeder-gears-" + _ownBlock!.Variant["side"];
            if (!meshCacheSystem.TryGetMesh(cacheGearKey, out _meshGears))
            {
                _capi.Tesselator.TesselateShape(_ownBlock, gShape!, out _meshGears, new Vec3f(0, _ownBlock.Shape.rotateY, 0));
                meshCacheSystem.SetMesh(cacheGearKey, _meshGears);
            }

            wheelRenderer = new AutofeederWheelRenderer(api as ICoreClientAPI, Pos, _meshGears, MechPowerConsumer);
            planchetRenderer = new AutofeederPlanchetRenderer(_capi, PlanchetSlot, Pos);
            // Both inventory changes and slot dirty marks rebuild the planchet meshes, so the
            // rendered stack follows what is in the slot.
            Inventory.SlotModified += (i) => { planchetRenderer.UpdateMeshes(); };
            PlanchetSlot.MarkedDirty += () => { planchetRenderer.UpdateMeshes(); return false; };
        }

        if (api.IsServerSide())
        {
            // Registered right away on the server; AnimationTick still returns early until the
            // network reports a connection.
            _tickListenerId = api.Event.RegisterGameTickListener(AnimationTick, 1000);
        }
    }

    public void CheckForAdjacentCoinpress(ICoreAPI? api = null)
    {
        api ??= Api;
        var side = _ownBlock!.Variant["side"];
        // The press sits one block away on the face opposite the side variant, so a "north"
        // autofeeder looks at the block to its south.
        var opposite = Pos.Copy().Offset(BlockFacing.FromCode(side).Opposite);
        // Null when no coinpress is there; Coinpress is overwritten on every call, so calling
        // again refreshes the link after a neighbour changes.
        var be = api.World.BlockAccessor.GetBlockEntity<BECoinpress>(opposite);
        Coinpress = be;
    }

    public override void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
    {
        base.CreateBehaviors(block, worldForResolve);
        MechPowerConsumer = GetBehavior<BEBehaviorMPConsumer>();
        if (MechPowerConsumer != null)
        {
            MechPowerConsumer.OnConnected = () => { HandleNetworkConnected(); };
            MechPowerConsumer.OnDisconnected = HandleNetworkDisconnected;
        }
    }


    void HandleNetworkConnected(ICoreAPI? api = null)
    {
        api ??= Api;

        if (connected) return;
        connected = true;

        if (Coinpress != null)
        {
            Coinpress.IsControlledByNetwork = true;
            Coinpress.MarkDirty(false);
        }

        // Registers only when a previous disconnect cleared the id, so the listener from
        // Initialize is not doubled.
        if (Api != null && Api.IsServerSide() && _tickListenerId == 0)
        {
            _tickListenerId = api.Event.RegisterGameTickListener(AnimationTick, 1000);
        }
    }

    void HandleNetworkDisconnected()
    {
        if (Coinpress != null)
        {
            Coinpress.IsControlledByNetwork = false;
            Coinpress.MarkDirty(false);
        }

        // On the server a disconnect stops ticking, drops any pending step and freezes the press
        // animation at speed 0.
        if (Api.IsServerSide())
        {
            Api.Event.UnregisterGameTickListener(_tickListenerId);
            _tickListenerId = 0L;
            UnregisterStampCallback();
            PauseCoinpress();
        }

        connected = false;
    }

    void AnimationTick(float dt)
    {
        if (!connected || Coinpress == null) return;
        // A pending callback means a step is still running, so this tick does nothing.
        if (_stampCallbackId != 0) return;

        if (Coinpress.CanUnscrew)
        {
            // The unscrew runs after 3500 ms plus a random offset from -250 to 249, so after 3250
            // to 3749 ms.
            _stampCallbackId = Api.Event.RegisterCallback((dt) => { UnscrewCoinpress(); UnregisterStampCallback(); }, 3500 + Api.World.Rand.Next(-250, 250));
        }
        else
        {
            // Otherwise it feeds and starts the press, waiting 1500 ms when the press CanScrew and
            // firing at once otherwise. Each callback clears its own id so a later tick can
            // schedule the next step.
            _stampCallbackId = Api.Event.RegisterCallback(
                (dt) =>
                {
                    InsertPlanchetIntoPress();
                    StartOrUpdateCoinpress();
                    UnregisterStampCallback();
                },
                Coinpress.CanScrew ? 1500 : 0
            );
        }
    }


    void StartOrUpdateCoinpress()
    {
        // Reuses the press's packet handler with a null player to drive it from the server. The
        // speed is the base AnimationSpeed times the network's TrueSpeed, so a TrueSpeed of 0.5
        // halves it.
        Coinpress?.RecieveClientPacket(null, BECoinpress.PacketIdScrewStart, new CoinpressAnimPacket { AnimationActive = true, AnimationSpeed = BECoinpress.AnimationSpeed * MechPowerConsumer!.TrueSpeed });
    }
    void PauseCoinpress()
    {
        // Sends the same kind of packet with speed 0, so the animation stays active but stops
        // moving.
        Coinpress?.RecieveClientPacket(null, BECoinpress.PacketIdScrewContinue, new CoinpressAnimPacket { AnimationActive = true, AnimationSpeed = 0f });
    }
    void UnscrewCoinpress()
    {
        Coinpress?.RecieveClientPacket(null, BECoinpress.PacketIdUnscrew, new CoinpressAnimPacket { AnimationActive = false, AnimationSpeed = 1.5f });
    }

    private bool InsertPlanchetIntoPress()
    {
        // Items are only moved on the server; the client always gets false.
        if (Api.IsClientSide())
        {
            return false;
        }

        if (Coinpress == null)
        {
            return false;
        }

        if (PlanchetSlot.Empty)
        {
            return false;
        }

        // Only an empty press slot is filled, so an existing stack in the press is never topped
        // up.
        if (!Coinpress.PlanchetSlot.Empty)
        {
            return false;
        }

        // True only if at least one item moved; both block entities are marked dirty so both sides
        // sync.
        if (PlanchetSlot.TryPutInto(Api.World, Coinpress.PlanchetSlot) > 0)
        {
            MarkDirty(false);
            Coinpress.MarkDirty(false);
            return true;
        }

        return false;
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        bool intermediateDirty = base.OnTesselation(mesher, tessThreadTesselator);
        // Belts are added only when a press is attached and the base call returned false.
        // Returning false keeps the default block mesh drawn as well.
        if (Coinpress != null && !intermediateDirty)
        {
            mesher.AddMeshData(_meshBelts);
        }
        return false;
    }

    public bool OnBlockInteractStart(IPlayer player)
    {
        ItemSlot hotbarSlot = player.InventoryManager.ActiveHotbarSlot;
        ItemStack? stack = hotbarSlot.Itemstack;

        // When the slot is occupied, a matching held item tops it up; anything else returns the
        // slot's contents to the player or drops them at the block.
        if (!PlanchetSlot.Empty)
        {
            if (stack?.Collectible?.Id == PlanchetSlot.Itemstack.Collectible.Id)
            {
                hotbarSlot.TryPutInto(Api.World, PlanchetSlot, stack.StackSize);
            }
            else
            {
                ItemSlot suitableSlot = player.GetBestSuitedInventorySlot(_inventory, PlanchetSlot);
                PlanchetSlot.TryPutIntoOrDrop(suitableSlot, Api.World, Pos.ToVec3d(), null, PlanchetSlot.StackSize);
            }
            MarkDirty(false);
            return true;
        }
        else if (stack?.Collectible is ItemPlanchet)
        {
            // An empty slot accepts only planchet items; the whole held stack is offered and the
            // slot's capacity limits how much moves.
            hotbarSlot.TryPutInto(Api.World, PlanchetSlot, stack.StackSize);
            MarkDirty(false);
            return true;
        }
        return false;
    }


    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // Clears the builder, so any text added before this call is dropped.
        dsc.Clear();
        if (!PlanchetSlot.Empty)
        {
            dsc.AppendLine(LangUtils.Get("contents-count", PlanchetSlot.Itemstack.StackSize, PlanchetSlot.Itemstack.Collectible.GetHeldItemName(PlanchetSlot.Itemstack)));
        }
        else
        {
            dsc.AppendLine(LangUtils.Get("missing-planchets"));
        }

        if (forPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative)
        {
            if (Coinpress != null)
                dsc.AppendLine($"coinpress detected at {Coinpress.Pos.ToLocalPosition(_capi)}. Self is {_ownBlock!.Variant["side"]}");
        }
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();

        wheelRenderer?.Dispose();
        planchetRenderer?.Dispose();
        // Unloading cancels the listener and callback but leaves the press animation as it was;
        // removal below also pauses it.
        Api.Event.UnregisterGameTickListener(_tickListenerId);
        _tickListenerId = 0L;
        UnregisterStampCallback();
    }
    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();

        wheelRenderer?.Dispose();
        planchetRenderer?.Dispose();
        Api.Event.UnregisterGameTickListener(_tickListenerId);
        UnregisterStampCallback();
        PauseCoinpress();
    }

    void UnregisterStampCallback()
    {
        // Also called from inside each callback after it runs, resetting the id to 0 so
        // AnimationTick can schedule again.
        Api.Event.UnregisterCallback(_stampCallbackId);
        _stampCallbackId = 0;
    }
}
