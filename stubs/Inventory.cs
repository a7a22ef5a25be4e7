// Stand-in for Vintage Story (the game can't be had here): slots and inventories that hold, move, merge, take out and store items.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate bool ActionBoolReturn();
    public delegate float GetSuitabilityDelegate(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge);
    public delegate ItemSlot GetAutoPullFromSlotDelegate(BlockFacing atBlockFace);
    public delegate ItemSlot GetAutoPushIntoSlotDelegate(BlockFacing atBlockFace, ItemSlot fromSlot);
    public delegate void OnInventoryOpenedDelegate(IPlayer player);
    public delegate void OnInventoryClosedDelegate(IPlayer player);

    public class ItemSlot
    {
        protected ItemStack itemstack;
        public InventoryBase Inventory;
        public virtual int MaxSlotStackSize { get; set; } = 999999;
        public event ActionBoolReturn MarkedDirty;

        public ItemSlot(InventoryBase inventory)
        {
            Inventory = inventory;
        }

        public virtual ItemStack Itemstack
        {
            get => itemstack;
            set => itemstack = value;
        }

        public bool Empty => itemstack == null;
        public int StackSize => itemstack?.StackSize ?? 0;

        public virtual void MarkDirty()
        {
            MarkedDirty?.Invoke();
            Inventory?.DidModifyItemSlot(this);
        }

        public virtual int GetRemainingSlotSpace(ItemStack forItemstack) =>
            Math.Max(0, Math.Min(MaxSlotStackSize, forItemstack.Collectible.MaxStackSize) - StackSize);

        /// <summary>
        /// This stub checks only the put lock, a positive slot size and a non-null source stack;
        /// the game's slot also compares the item's storage flags with the slot's storage type and
        /// asks the inventory whether it can contain the item.
        /// </summary>
        public virtual bool CanHold(ItemSlot sourceSlot) =>
            Inventory?.PutLocked != true && MaxSlotStackSize > 0 && sourceSlot?.Itemstack != null;

        public virtual bool CanTake() => Inventory?.TakeLocked != true;

        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null)
            {
                return null;
            }
            if (quantity >= itemstack.StackSize)
            {
                return TakeOutWhole();
            }
            var split = itemstack.Clone();
            split.StackSize = quantity;
            itemstack.StackSize -= quantity;
            return split;
        }

        public virtual ItemStack TakeOutWhole()
        {
            var stack = itemstack;
            itemstack = null;
            return stack;
        }

        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (Empty || !CanTake() || !sinkSlot.CanHold(this))
            {
                return 0;
            }
            int moved;
            if (sinkSlot.Empty)
            {
                moved = Math.Min(quantity, sinkSlot.GetRemainingSlotSpace(itemstack));
                if (moved <= 0)
                {
                    return 0;
                }
                sinkSlot.Itemstack = TakeOut(moved);
            }
            else
            {
                var op = new ItemStackMergeOperation(world, quantity) { SourceSlot = this, SinkSlot = sinkSlot };
                sinkSlot.Itemstack.Collectible.TryMergeStacks(op);
                moved = op.MovedQuantity;
            }
            if (moved > 0)
            {
                sinkSlot.MarkDirty();
                MarkDirty();
            }
            return moved;
        }

        public string GetStackName() => itemstack?.GetName();
    }

    public class ItemSlotSurvival : ItemSlot
    {
        public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack = null) : base(null)
        {
            itemstack = stack;
        }
    }

    public class WeightedSlot
    {
        public ItemSlot slot;
        public float weight;
    }

    public class ItemStackMoveOperation
    {
    }

    public interface ISlotProvider
    {
        ItemSlot[] Slots { get; }
    }

    /// <summary>
    /// IInventoryNetworkUtil is an interface in Vintage Story; in this stub it is a class whose
    /// ActivateSlot moves the stack between the active hotbar slot and the target slot at once, on
    /// whichever side calls it, and then returns a packet holding only the slot id.
    /// </summary>
    public class IInventoryNetworkUtil(InventoryBase inventory)
    {
        public const int ActivateSlotPacketId = 1;

        public Packet_Client ActivateSlot(IPlayer player, int slotId)
        {
            var hand = player.InventoryManager.ActiveHotbarSlot;
            var slot = inventory[slotId];
            if (hand.Empty)
            {
                slot.TryPutInto(player.Entity.World, hand, slot.StackSize);
            }
            else
            {
                hand.TryPutInto(player.Entity.World, slot, hand.StackSize);
            }
            return new Packet_Client { PacketId = ActivateSlotPacketId, Data = [(byte)slotId] };
        }

        public object HandleClientPacket(IPlayer player, int packetid, byte[] data) =>
            packetid == ActivateSlotPacketId ? ActivateSlot(player, data[0]) : null;
    }

    /// <summary>
    /// IInventory is an interface in Vintage Story; in this stub it is an abstract class that
    /// enumerates its slots through the indexer, from 0 to Count - 1.
    /// </summary>
    public abstract class IInventory : IEnumerable<ItemSlot>
    {
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }

        public IEnumerator<ItemSlot> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public string InventoryID;
        public BlockPos Pos;
        public bool PutLocked;
        public bool TakeLocked;
        public float BaseWeight;
        public GetSuitabilityDelegate OnGetSuitability;
        public GetAutoPullFromSlotDelegate OnGetAutoPullFromSlot;
        public GetAutoPushIntoSlotDelegate OnGetAutoPushIntoSlot;
        public Dictionary<string, float> PerishableFactorByFoodCategory;
        public IInventoryNetworkUtil InvNetworkUtil { get; }
        public readonly HashSet<string> OpenedByPlayerGUIds = [];

        public event Action<int> SlotModified;
        public event OnInventoryOpenedDelegate OnInventoryOpened;
        public event OnInventoryClosedDelegate OnInventoryClosed;

        public InventoryBase(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
            InvNetworkUtil = new(this);
        }

        public virtual bool Empty => this.All(slot => slot.Empty);
        public ItemSlot FirstNonEmptySlot => this.FirstOrDefault(slot => !slot.Empty);

        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            InventoryID = inventoryID;
            Api = api;
            ResolveBlocksOrItems();
        }

        public virtual void ResolveBlocksOrItems()
        {
            if (Api == null)
            {
                return;
            }
            foreach (var slot in this)
            {
                if (slot.Itemstack != null && !slot.Itemstack.ResolveBlockOrItem(Api.World))
                {
                    slot.Itemstack = null;
                }
            }
        }

        public virtual void AfterBlocksLoaded(IWorldAccessor world) => ResolveBlocksOrItems();

        public virtual float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge) =>
            OnGetSuitability?.Invoke(sourceSlot, targetSlot, isMerge) ?? (isMerge ? BaseWeight + 3 : BaseWeight + 1);

        public virtual WeightedSlot GetBestSuitedSlot(ItemSlot sourceSlot, ItemStackMoveOperation op = null, List<ItemSlot> skipSlots = null)
        {
            var best = new WeightedSlot();
            foreach (var slot in this)
            {
                if (skipSlots?.Contains(slot) == true || !slot.CanHold(sourceSlot))
                {
                    continue;
                }
                bool merge = !slot.Empty && slot.Itemstack.Collectible.GetMergableQuantity(slot.Itemstack, sourceSlot.Itemstack) > 0;
                if (!slot.Empty && !merge)
                {
                    continue;
                }
                float weight = GetSuitability(sourceSlot, slot, merge);
                if (best.slot == null || weight > best.weight)
                {
                    best.slot = slot;
                    best.weight = weight;
                }
            }
            return best;
        }

        public abstract void FromTreeAttributes(ITreeAttribute tree);
        public abstract void ToTreeAttributes(ITreeAttribute tree);

        public ItemSlot[] GenEmptySlots(int quantity) => Enumerable.Range(0, quantity).Select(NewSlot).ToArray();

        protected virtual ItemSlot NewSlot(int i) => new ItemSlotSurvival(this);

        public ItemSlot[] SlotsFromTreeAttributes(ITreeAttribute tree, ItemSlot[] slots = null, List<ItemSlot> modifiedSlots = null)
        {
            if (tree == null)
            {
                return slots;
            }
            slots ??= GenEmptySlots(tree.GetInt("qslots"));
            var items = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                var stack = items?.GetItemstack(i.ToString())?.Clone();
                if (Api?.World != null)
                {
                    stack?.ResolveBlockOrItem(Api.World);
                }
                slots[i].Itemstack = stack;
            }
            return slots;
        }

        public void SlotsToTreeAttributes(ItemSlot[] slots, ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var items = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i].Itemstack != null)
                {
                    items.SetItemstack(i.ToString(), slots[i].Itemstack.Clone());
                }
            }
            tree["slots"] = items;
        }

        public virtual void DidModifyItemSlot(ItemSlot slot, ItemStack extractedStack = null)
        {
            int index = this.ToList().IndexOf(slot);
            if (index >= 0)
            {
                SlotModified?.Invoke(index);
            }
        }

        /// <summary>
        /// Open and Close here only track the player's UID, raise the event and return null,
        /// whereas Vintage Story returns a network packet for the open or close.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual object Open(IPlayer player)
        {
            OpenedByPlayerGUIds.Add(player.PlayerUID);
            OnInventoryOpened?.Invoke(player);
            return null;
        }

        public virtual object Close(IPlayer player)
        {
            OpenedByPlayerGUIds.Remove(player.PlayerUID);
            OnInventoryClosed?.Invoke(player);
            return null;
        }
    }

    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;

        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api) : base(invId, api)
        {
            slots = GenEmptySlots(quantitySlots);
        }

        public override int Count => slots.Length;

        public override ItemSlot this[int slotId]
        {
            get => slotId < 0 || slotId >= slots.Length ? null : slots[slotId];
            set => slots[slotId] = value;
        }

        public override void FromTreeAttributes(ITreeAttribute tree) => slots = SlotsFromTreeAttributes(tree, slots);

        public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
    }

    public abstract class InventoryBasePlayer : InventoryGeneric
    {
        public IPlayer Player;

        protected InventoryBasePlayer(int quantitySlots, string invId, ICoreAPI api) : base(quantitySlots, invId, api) { }
    }

    public class BagInventory : IEnumerable<ItemSlot>
    {
        readonly ItemSlot[] _bagSlots;
        readonly List<(ItemSlot Bag, ItemSlot[] Slots)> _contents = [];

        public BagInventory(ItemSlot[] bagSlots)
        {
            _bagSlots = bagSlots;
            ReloadBagInventory();
        }

        public void ReloadBagInventory()
        {
            _contents.Clear();
            foreach (var bag in _bagSlots.Where(s => s.Itemstack?.ItemAttributes?["backpack"]?.Exists == true))
            {
                int quantity = bag.Itemstack.ItemAttributes["backpack"]["quantitySlots"].AsInt();
                var stored = bag.Itemstack.Attributes.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
                var slots = Enumerable.Range(0, quantity).Select(i => (ItemSlot)new ItemSlotSurvival(null) { Itemstack = stored?.GetItemstack("slot-" + i) }).ToArray();
                _contents.Add((bag, slots));
            }
        }

        public void SaveSlotsIntoBags()
        {
            foreach (var (bag, slots) in _contents)
            {
                var stored = new TreeAttribute();
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i].Itemstack != null)
                    {
                        stored.SetItemstack("slot-" + i, slots[i].Itemstack);
                    }
                }
                var backpack = new TreeAttribute();
                backpack["slots"] = stored;
                bag.Itemstack.Attributes["backpack"] = backpack;
            }
        }

        public IEnumerator<ItemSlot> GetEnumerator() => _contents.SelectMany(c => c.Slots).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Vintagestory.Common
{
    using Vintagestory.API.Common;

    public class InventoryPlayerHotbar : InventoryBasePlayer
    {
        public InventoryPlayerHotbar(string invId, ICoreAPI api) : base(11, invId, api) { }
    }

    public class InventoryPlayerBackpacks : InventoryBasePlayer
    {
        internal BagInventory bagInv;

        /// <summary>
        /// Count here covers only the 4 bag slots, and the items inside the bags can be reached
        /// only through bagInv; in Vintage Story this inventory's Count and indexer also cover the
        /// slots inside the equipped bags.
        /// </summary>
        public InventoryPlayerBackpacks(string invId, ICoreAPI api) : base(4, invId, api)
        {
            bagInv = new BagInventory(slots);
        }

        public override void AfterBlocksLoaded(IWorldAccessor world)
        {
            base.AfterBlocksLoaded(world);
            bagInv.ReloadBagInventory();
        }
    }

    public class InventoryPlayerCreative : InventoryBasePlayer
    {
        public InventoryPlayerCreative(string invId, ICoreAPI api) : base(0, invId, api) { }
    }
}
