/*
 * Two-slot inventory for an anvil pile, with slot 0 holding the anvil die and slot 1 the planchet.
 * Both slots are survival slots created in the constructor. Suitability rates a die moved into
 * slot 0, or a planchet into slot 1, at 2 instead of the base rating, and slots are saved and
 * loaded through tree attributes.
 */
using Coinage.Items;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Coinage.Inventory;

internal class InventoryAnvilPile : InventoryBase, ISlotProvider
{
    ItemSlot[] slots;

    public ItemSlot[] Slots => slots;

    public override int Count => 2;

    public ItemSlot AnvilSlot => slots[0];

    public ItemSlot PlanchetSlot => slots[1];

    public InventoryAnvilPile(string inventoryId, ICoreAPI api) : base(inventoryId, api)
    {
        slots = GenEmptySlots(2);
    }

    public override ItemSlot this[int slotId]
    {
        get
        {
            // Out-of-range reads return null rather than throwing, while the setter below throws
            // for the same ids.
            if (slotId < 0 || slotId >= Count)
            {
                return null!;

            }
            return slots[slotId];
        }
        set
        {
            if (slotId < 0 || slotId >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(slotId));
            }

            slots[slotId] = value ?? throw new ArgumentNullException(nameof(value));
        }
    }

    protected override ItemSlot NewSlot(int i)
    {
        return new ItemSlotSurvival(this);
    }

    public override float GetSuitability(ItemSlot sourceSlot, ItemSlot targetSlot, bool isMerge)
    {
        // Position is -1 when the target slot is not one of these, so only the base rating
        // applies.
        var position = Array.IndexOf(slots, targetSlot);

        if (position == 0 && sourceSlot.Itemstack.Item is ItemAnvilDie)
        {
            return 2;
        }
        else if (position == 1 && sourceSlot.Itemstack.Item is ItemPlanchet)
        {
            return 2;
        }

        return base.GetSuitability(sourceSlot, targetSlot, isMerge);
    }

    public override void FromTreeAttributes(ITreeAttribute tree)
    {
        slots = SlotsFromTreeAttributes(tree, slots);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        SlotsToTreeAttributes(slots, tree);
    }

}
