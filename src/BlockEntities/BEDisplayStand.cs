/*
 * Holds up to six shapeable metal discs on a display stand whose type and material come from
 * BEBehaviorShapeMaterialFromAttributes. Per-type tables on the block decide how many slots are
 * usable, which selection box maps to slot 0 and which boxes exist. Init applies these tables,
 * letting each usable slot hold one item and disabling the rest. An interaction maps the selected
 * box to a slot and either takes from it or puts a held disc into the first free usable slot. On
 * the client a shared renderer is registered and refreshed whenever contents change or finish
 * loading, and unregistered on removal or unload.
 */
using System.Linq;
using System.Text;
using Coinage.Blocks;
using Coinage.Extensions;
using Coinage.Items;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Coinage.BlockEntities;
internal class BEDisplayStand : BlockEntityContainer
{
    public const string Identifier = "bedisplaystand";

    /// <summary>
    /// Client-only mesh, null until Init runs on the client; OnInteract retries Init while it is
    /// null.
    /// </summary>
    MeshData? _mesh;
    readonly InventoryGeneric _inv;
    BEBehaviorShapeMaterialFromAttributes? _smfaBehavior;

    public override InventoryBase Inventory => _inv;
    public override string InventoryClassName => "coinstand";
    public static string AttributeTransformCode => "onCoinstandTransform";

    public float MeshAngleRad
    {
        get => _smfaBehavior?.MeshAngleY ?? 0;
        set => _smfaBehavior!.MeshAngleY = value; //dont persist, it can get overriden by something else anyway
    }

    public string? Type => _smfaBehavior?.Type;
    public string? Material => _smfaBehavior?.Material;
    public int UsableSlots
    {
        get
        {
            // Returns 0 when the block is not a display stand or has no type, which leaves every
            // slot disabled in Init.
            if (Block is not BlockDisplayStand blockShelf || Type == null) return 0;
            return blockShelf.UsableSlotsByType.TryGetValue(Type, out int n) ? n : 0;
        }
    }
    internal int SelBoxOffset
    {
        get
        {
            if (Block is not BlockDisplayStand blockShelf || Type == null) return 0;
            // Subtracted from SelectionBoxIndex so that box offset+k maps to slot k; with offset
            // 1, box 3 is slot 2.
            return blockShelf.SelectionBoxOffsetsByType.TryGetValue(Type, out int n) ? n : 0;
        }
    }

    internal Cuboidf[] SelBoxes
    {
        get
        {
            if (Block is not BlockDisplayStand blockShelf || Type == null) return [];
            return blockShelf.SelectionBoxesByType.TryGetValue(Type, out var boxes) ? boxes : [];
        }
    }

    public BEDisplayStand() : base()
    {
        // Always six slots whatever the type; UsableSlots decides which of them accept items.
        _inv = new InventoryGeneric(6, InventoryClassName + "-" + 0, null);
    }

    void Init()
    {
        if (Api is null || Type is null) return;

        if (Block is not BlockDisplayStand blockShelf) return;

        if (Api.Side == EnumAppSide.Client)
        {
            _mesh = blockShelf.GetOrCreateMesh(Type, Material);
        }

        // An unknown type is replaced by the first key the table enumerates, if there is any; the
        // slot loop below then uses the new type's count.
        if (!blockShelf.UsableSlotsByType.ContainsKey(Type) && blockShelf.UsableSlotsByType.Count != 0)
        {
            _smfaBehavior!.Type = blockShelf.UsableSlotsByType.First().Key;
        }

        for (int i = 0; i < Inventory.Count; i++)
        {
            // With UsableSlots 4, slots 0 to 3 take one disc each and slots 4 and 5 get capacity
            // 0, which TryPut skips.
            if (i < UsableSlots) Inventory[i].MaxSlotStackSize = 1; //coins cant stack, they break in game
            else Inventory[i].MaxSlotStackSize = 0;
        }
    }

    public override void Initialize(ICoreAPI api)
    {
        // Fetched before base.Initialize so that Type and Material are readable when Init runs.
        _smfaBehavior = GetBehavior<BEBehaviorShapeMaterialFromAttributes>();

        base.Initialize(api);
        Init();

        if (api.IsClientSide())
        {
            CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.RegisterStorage(this);

            //force render on initial load if we received the data before the shapes and textures were set
            foreach (var slot in Inventory)
            {
                if (!slot.Empty)
                {
                    // Each occupied slot refreshes the renderer once its stack's shape and design
                    // are ready.
                    slot.Itemstack.WaitUntilShapeAndDesignLoaded(() =>
                    {
                        CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.UpdateStorage(this);
                    });
                }
            }
        }
    }


    internal bool OnInteract(IPlayer byPlayer, BlockSelection blockSel)
    {
        var hotSlot = byPlayer.InventoryManager.ActiveHotbarSlot;
        bool isShapeableItem = hotSlot.Itemstack?.Collectible is ItemShapableMetalDisc;
        if (_mesh is null) Init();
        // An empty hand or any item that is not a disc takes from the stand; holding a disc only
        // ever puts.
        if (hotSlot.Empty || !isShapeableItem)
        {
            if (TryTake(byPlayer, blockSel))
            {
                if (Api.IsClientSide()) CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.UpdateStorage(this);
                return true;
            }
        }
        else
        {
            if (isShapeableItem && TryPut(hotSlot, blockSel, out int inSlotId))
            {
                Api.World.PlaySoundAt(new AssetLocation("sounds/player/build"), byPlayer.Entity, byPlayer, 1f);
                Api.World.Logger.Audit("{0} Put 1x {1} into DisplayStand slotid {2} at {3}.",
                    byPlayer.PlayerName,
                    _inv[inSlotId].Itemstack.Collectible.Code,
                    inSlotId,
                    Pos
                );
                if (Api.IsClientSide()) CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.UpdateStorage(this);
                return true;
            }
        }

        return false;
    }

    private bool TryPut(ItemSlot slot, BlockSelection blockSel, out int slotId)
    {
        slotId = -1;
        int n = blockSel.SelectionBoxIndex - SelBoxOffset;
        if (n < 0 || n >= _inv.Count) return false;
        // The selected box must itself be a usable slot, even though the search below can wrap to
        // other slots.
        if (n >= UsableSlots) return false;
        // Put in first possible open slot, starting from the selected one
        for (int i = 0; i < _inv.Count; i++)
        {
            // Wraps around the six slots, so n = 4 tries 4, 5, 0, 1, 2, 3. It stops at the first
            // empty enabled slot even if the move there fails.
            slotId = (n + i) % _inv.Count;
            if (_inv[slotId].Empty && _inv[slotId].MaxSlotStackSize > 0)
            {
                int moved = slot.TryPutInto(Api.World, _inv[slotId], 1);
                MarkDirty(false);
                slot.MarkDirty();
                return moved > 0;
            }
        }
        return false;
    }

    private bool TryTake(IPlayer byPlayer, BlockSelection bs)
    {
        int n = bs.SelectionBoxIndex - SelBoxOffset;
        if (n < 0 || n >= _inv.Count) return false;

        if (!_inv[n].Empty)
        {
            // Takes one item; whatever the player's inventory cannot accept is spawned at the
            // block further down.
            ItemStack stack = _inv[n].TakeOut(1);
            if (byPlayer.InventoryManager.TryGiveItemstack(stack))
            {
                Api.World.PlaySoundAt(new AssetLocation("sounds/player/build"), byPlayer.Entity, byPlayer, true, 16, 1);
            }
            Api.World.Logger.Audit("{0} Took 1x {1} from DisplayStand slotid {2} at {3}.",
                byPlayer.PlayerName,
                stack.Collectible.Code,
                n,
                Pos
            );
            if (stack.StackSize > 0) Api.World.SpawnItemEntity(stack, Pos);
            MarkDirty(false);
            return true;
        }
        return false;
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        // Refreshes the client renderer after a sync; Api is still null if this runs before
        // Initialize.
        if (Api is not null && Api.IsClientSide()) CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.UpdateStorage(this);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder sb)
    {
        if (forPlayer.CurrentBlockSelection == null) return;

        var blockSel = forPlayer.CurrentBlockSelection;
        // A box outside the slot range shows the stand's material and usable slot count instead of
        // slot contents.
        var n = blockSel.SelectionBoxIndex - SelBoxOffset;
        if (n < 0 || n >= _inv.Count)
        {
            if (Type != null && Material != null)
            {
                sb.AppendLine(LangUtils.Get("material-{0}", Lang.Get("game:material-" + Material)));
                sb.AppendLine(LangUtils.Get("storage-slots-{0}", UsableSlots));
            }
            return;
        }
        var slot = _inv[n];
        if (slot.Empty)
        {
            sb.AppendLine(Lang.Get("game:Empty"));
            return;
        }

        sb.AppendLine(slot.Itemstack.GetName());
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        if (Api.IsClientSide())
        {
            CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.UnregisterStorage(this);
        }
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        if (Api.IsClientSide())
        {
            CoinageModSystem.StaticSelf?.DisplayShelfCoinRenderer.UnregisterStorage(this);
        }
    }
}
