/*
 * Stores coins in a placeable bag whose model grows with the number of filled slots. Plain use
 * takes one item from the first filled slot, or the whole stack while sprinting. Sneaking puts
 * shapable metal discs in from the active hotbar slot, one at a time or as many as fit while
 * sprinting. Slot count and retrieve-only come from the block's properties, and a retrieve-only
 * bag blocks putting for non-creative players while it is opened. The client picks a cached mesh
 * keyed by fill level and rotates it by the stored mesh angle, and each redrawing MarkDirty
 * rebuilds that mesh.
 */
using Coinage.BlockEntityRenderers;
using Coinage.Blocks;
using Coinage.Extensions;
using Coinage.Items;
using Coinage.Systems;
using Coinage.Util;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Coinage.BlockEntities;

public class BECoinbag : BlockEntityContainer, IRotatable
{
    public const string Identifier = "becoinbag";

    InventoryGeneric _inventory;
    public override InventoryBase Inventory => _inventory;
    public override string InventoryClassName => "coinbag";

    /// <summary>
    /// Default slot count, replaced by the block's QuantitySlots when that is set.
    /// </summary>
    public int _quantitySlots = 16;
    /// <summary>
    /// Model matrix applied when adding the bag mesh; SetMeshAngle rebuilds it.
    /// </summary>
    readonly float[] _meshRotationMatrix = Mat4f.Create();
    ICoreClientAPI? _capi;
    MeshData? _bagMesh;
    float _meshAngle;
    /// <summary>
    /// When true, putting items in is locked, except for creative players while they have the
    /// inventory opened.
    /// </summary>
    public bool _retrieveOnly;

    public override void Initialize(ICoreAPI api)
    {
        _capi = api as ICoreClientAPI;

        // FromTreeAttributes can run before Initialize and already builds the inventory, so one is
        // only made here if that hasn't happened.
        if (_inventory == null)
        {
            InitInventory(Block, api);
        }

        if (api.IsServerSide())
        {
            _inventory.SlotModified += Inventory_SlotModified;
        }

        if (api.IsClientSide())
        {
            UpdateMesh();
        }

        base.Initialize(api);
    }

    public override void OnBlockPlaced(ItemStack? byItemStack = null)
    {
        // A fresh inventory is built on placement so slot count and lock follow this block's
        // properties; it then gets a position-based id such as "coinbag-10/64/-3".
        InitInventory(Block, Api);
        if (Api.IsServerSide()) _inventory.SlotModified += Inventory_SlotModified;
        Inventory.LateInitialize(InventoryClassName + "-" + Pos.X.ToString() + "/" + Pos.Y.ToString() + "/" + Pos.Z.ToString(), Api);
        Inventory.ResolveBlocksOrItems();
        MarkDirty(false);
        base.OnBlockPlaced();
    }

    public bool OnBlockInteractStart(IPlayer byPlayer, BlockSelection blockSel)
    {
        // Sneak selects putting in and anything else selects taking out, so a single use never
        // does both; sprint moves whole stacks instead of single items.
        bool putIn = byPlayer.Entity.Controls.Sneak;
        bool takeOut = !putIn;
        bool sprintFull = byPlayer.Entity.Controls.Sprint;

        // The first filled slot is looked up before any transfer; null means the bag is empty, and
        // both branches rely on that.
        ItemSlot bestslot = _inventory.FirstNonEmptySlot;
        ItemSlot hotbarslot = byPlayer.InventoryManager.ActiveHotbarSlot;
        // Opening and closing around the transfer runs the open and close handlers, so the
        // retrieve-only lock matches this player's game mode meanwhile.
        _inventory.Open(byPlayer);

        if (takeOut && bestslot != null)
        {
            // Take stuff out
            ItemStack stack = sprintFull ? bestslot.TakeOutWhole() : bestslot.TakeOut(1);
            if (!byPlayer.InventoryManager.TryGiveItemstack(stack, true))
            {
                // Items the player can't receive drop beside the clicked face, at the block centre
                // plus the face normal; a normal of (0, 0, -1) gives an offset of (0.5, 0.5,
                // -0.5).
                Api.World.SpawnItemEntity(stack, this.Pos.ToVec3d().Add(0.5f + blockSel.Face.Normalf.X, 0.5f + blockSel.Face.Normalf.Y, 0.5f + blockSel.Face.Normalf.Z), null);
            }
            else
            {
                AfterMovedItems(byPlayer);
            }
            bestslot.MarkDirty();
            MarkDirty(true);
        }

        if (putIn && !hotbarslot.Empty && hotbarslot.Itemstack.Item is ItemShapableMetalDisc)
        {
            // An empty bag fills straight into slot 0.
            if (bestslot == null)
            {
                int movedItems = hotbarslot.TryPutInto(Api.World, _inventory[0], sprintFull ? hotbarslot.StackSize : 1);
                if (movedItems > 0)
                {
                    AfterMovedItems(byPlayer);
                }
            }
            else
            {
                List<ItemSlot> skipSlots = new();
                // Each candidate slot is tried at most once through skipSlots; the loop ends when
                // the hand is empty, no slot suits, or every slot was tried, and without sprint it
                // stops after the first successful move.
                while (hotbarslot.StackSize > 0 && skipSlots.Count < _inventory.Count)
                {
                    WeightedSlot weightedslot = _inventory.GetBestSuitedSlot(hotbarslot, null, skipSlots);
                    if (weightedslot.slot == null)
                    {
                        break;
                    }

                    int movedItems = hotbarslot.TryPutInto(Api.World, weightedslot.slot, sprintFull ? hotbarslot.StackSize : 1);
                    if (movedItems > 0)
                    {
                        AfterMovedItems(byPlayer);
                        if (!sprintFull)
                        {
                            break;
                        }
                    }
                    skipSlots.Add(weightedslot.slot);
                }
            }
            hotbarslot.MarkDirty();
            MarkDirty(true);
        }
        _inventory.Close(byPlayer);
        return true;
    }

    protected void AfterMovedItems(IPlayer byPlayer)
    {
        // Only the client has _capi, so the hand animation plays only there, while the coin sound
        // is requested on both sides.
        _capi?.World.Player.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
        Api.World.PlaySoundAt(new AssetLocation(Constants.ModDomain, "sounds/coindrop"), byPlayer.Entity, byPlayer, true, 16, 0.75f);
    }

    protected virtual void InitInventory(Block block, ICoreAPI api)
    {
        if (block is BlockCoinbag coinbag)
        {
            // Properties missing on the block keep the current values.
            _quantitySlots = coinbag.Props?.QuantitySlots ?? _quantitySlots;
            _retrieveOnly = coinbag.Props?.RetrieveOnly ?? _retrieveOnly;
        }

        _inventory = new InventoryGeneric(_quantitySlots, null, api)
        {
            BaseWeight = 1f,
            PerishableFactorByFoodCategory = null,
            OnGetSuitability = (sourceSlot, targetSlot, isMerge) => (isMerge ? (_inventory.BaseWeight + 3f) : (_inventory.BaseWeight + 1f)) + (sourceSlot.Inventory is InventoryBasePlayer ? 1 : 0),
            OnGetAutoPullFromSlot = GetAutoPullFromSlot,
            OnGetAutoPushIntoSlot = GetAutoPushIntoSlot,
            PutLocked = _retrieveOnly,
        };

        _inventory.OnInventoryClosed += OnInvClosed;
        _inventory.OnInventoryOpened += OnInvOpened;
    }

    private void Inventory_SlotModified(int slotId)
    {
        // Slot changes sync to clients without a redraw request, so the mesh is not rebuilt from
        // here.
        MarkDirty(false);
    }



    void UpdateMesh()
    {
        // The mesh comes from the shared cache system under the fill-level key; the factory loads
        // shapes/block/coinbag/<key>.json and tesselates it, returning null if that shape asset is
        // missing.
        _bagMesh = _capi.ModLoader.GetModSystem<CoinageMeshCacheSystem>().GetOrCreateMesh(GetCacheKey(), (key) =>
        {
            Shape shape = Shape.TryGet(_capi, new AssetLocation(Constants.ModDomain, "shapes/block/coinbag/" + key + ".json"));
            if (shape is null)
            {
                return null;
            }

            _capi.Tesselator.TesselateShape(Block, shape, out MeshData mesh);
            return mesh;
        });
    }



    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        base.OnTesselation(mesher, tessThreadTesselator);

        // The bag mesh is added with the rotation matrix; returning true replaces the default
        // block mesh.
        mesher.AddMeshData(_bagMesh, _meshRotationMatrix);

        return true;
    }

    internal void SetMeshAngle(float angleRad)
    {
        _meshAngle = angleRad;

        // Translating to the block centre, rotating about Y and translating back turns the mesh
        // around the middle of the block rather than its corner.
        Mat4f.Identity(_meshRotationMatrix);
        Mat4f.Translate(_meshRotationMatrix, _meshRotationMatrix, 0.5f, 0.5f, 0.5f);
        Mat4f.RotateY(_meshRotationMatrix, _meshRotationMatrix, angleRad);
        Mat4f.Translate(_meshRotationMatrix, _meshRotationMatrix, -0.5f, -0.5f, -0.5f);
    }

    private string GetCacheKey()
    {
        var scaleCap = 1;
        var scaleMax = 5;
        var count = _inventory.Count;
        var itemCount = _inventory.Count(slot => !slot.Empty);
        // The fill ratio is mapped onto sizes 1 to 5, rounding up: 3 of 16 filled gives ceil(0.75)
        // = 1 and "coinbag2", an empty bag gives "coinbag1" and a full one "coinbag5".
        var size = scaleCap + (int)Math.Ceiling((float)itemCount / count * (scaleMax - scaleCap));
        return $"coinbag{size}";
    }


    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        // A fresh inventory is built before base.FromTreeAttributes, which then loads the saved
        // slots into it.
        InitInventory(Block, Api);

        if (Api is not null)
        {
            _inventory.AfterBlocksLoaded(Api.World);
        }

        // The saved angle is applied before the client rebuilds the mesh, so the new mesh is drawn
        // with the right rotation.
        SetMeshAngle(tree.GetFloat("meshAngle"));
        base.FromTreeAttributes(tree, worldForResolving);
        if (_capi is not null)
        {
            UpdateMesh();
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetFloat("meshAngle", _meshAngle);
        base.ToTreeAttributes(tree);
    }

    private ItemSlot GetAutoPullFromSlot(BlockFacing atBlockFace)
    {
        // Automated pulling only works from below and takes from the first filled slot.
        if (atBlockFace == BlockFacing.DOWN)
        {
            return _inventory.FirstNonEmptySlot;
        }
        return null;
    }



    private ItemSlot GetAutoPushIntoSlot(BlockFacing atBlockFace, ItemSlot fromSlot)
    {
        // Automated pushing goes into slot 0 when the bag is empty, otherwise only into the first
        // filled slot, and only when the incoming stack matches it ignoring
        // GlobalConstants.IgnoredStackAttributes.
        ItemSlot slot = _inventory.FirstNonEmptySlot;
        if (slot == null)
        {
            return _inventory[0];
        }
        return slot.Itemstack.Equals(Api.World, fromSlot.Itemstack, GlobalConstants.IgnoredStackAttributes) ? slot : null;
    }

    protected virtual void OnInvOpened(IPlayer player)
    {
        // Creative players may put items into a retrieve-only bag while they have it open.
        _inventory.PutLocked = _retrieveOnly && player.WorldData.CurrentGameMode != EnumGameMode.Creative;
    }

    protected virtual void OnInvClosed(IPlayer player)
    {
        // Closing restores the lock from the block properties.
        _inventory.PutLocked = _retrieveOnly;
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        if (!Inventory.Empty)
        {
            dsc.AppendLine(LangUtils.Get("contents"));
            foreach (ItemSlot slot in Inventory)
            {
                if (!slot.Empty)
                {
                    dsc.AppendLine("- " + LangUtils.Get("contents-count", slot.StackSize, slot.GetStackName()));
                }
            }
        }
        else
        {
            dsc.AppendLine(LangUtils.Get("empty"));
        }

        // Creative players also see the mesh key and angle, to check which fill-level model and
        // rotation are in use.
        if (forPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative)
        {
            dsc.AppendLine($"current shape: {GetCacheKey()}");
            dsc.AppendLine($"angle: {_meshAngle}");
        }
    }

    public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
    {
        // A client redraw first rebuilds the mesh so the fill-level model follows the contents.
        if (Api.IsClientSide() & redrawOnClient)
        {
            UpdateMesh();
        }

        base.MarkDirty(redrawOnClient, skipPlayer);
    }

    public void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis)
    {
        float angle = tree.GetFloat("meshAngle");
        // Turning the structure subtracts the turn from the stored angle, e.g. 90 degrees
        // subtracts about 1.5708 radians; the tree is updated so the new angle is saved.
        angle -= degreeRotation * GameMath.DEG2RAD;

        SetMeshAngle(angle);
        tree.SetFloat("meshAngle", angle);
    }

    public override void OnBlockRemoved()
    {
        // Handlers are detached so the inventory stops calling into this entity after removal.
        _inventory.SlotModified -= Inventory_SlotModified;
        _inventory.OnInventoryClosed -= OnInvClosed;
        _inventory.OnInventoryOpened -= OnInvOpened;
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        // Same detaching on unload, so an unloaded entity receives no more inventory callbacks.
        _inventory.SlotModified -= Inventory_SlotModified;
        _inventory.OnInventoryClosed -= OnInvClosed;
        _inventory.OnInventoryOpened -= OnInvOpened;
        base.OnBlockUnloaded();
    }
}
