/*
 * Trussell item, which carries an optional coin design id in its attributes. Without a design,
 * right-click on the client opens the coin designer if the mod system grants permission, and the
 * held help shows that action. With a design, the name and tooltip show the design's name, creator
 * and id. The blank recipe only accepts a designed trussell with enough durability and gives the
 * output that durability less the smoothing cost.
 */
using Coinage.Extensions;
using Coinage.Gui;
using Coinage.Util;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Util;

namespace Coinage.Items;

internal sealed class ItemTrussell : Item
{
    public const string Identifier = "trussell";

    /// <summary>
    /// One designer per item instance; each new right-click disposes the previous dialog before
    /// opening another.
    /// </summary>
    GuiCoinDesigner? _dialog;

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        return base.GetHeldInteractionHelp(inSlot).Append(new WorldInteraction
        {
            MouseButton = EnumMouseButton.Right,
            ActionLangCode = "coinage:itemhelp-create-design",
            ShouldApply = (wi, blockSelection, entitySelection) =>
            {
                return !inSlot.Itemstack.GetCoinDesignId().HasValue;
            }
        });
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        IPlayer? player = (byEntity as EntityPlayer)?.Player;
        long? designId = slot.Itemstack.GetCoinDesignId();

        // Only the client opens the dialog, and only for a player holding a trussell without a
        // design; handling is then set to prevent the default action.
        if (api.IsClientSide() && designId == null && player != null)
        {
            if (api.ModLoader.GetModSystem<CoinageModSystem>().CanPlayerCreateCoin(player))
            {
                _dialog?.Dispose();
                _dialog = new GuiCoinDesigner(api as ICoreClientAPI);
                _dialog.TryOpen();
            }
            else
            {
                (api as ICoreClientAPI)!.ShowChatMessage(LangUtils.Get("no-coin-permission").Colorize(GuiStyle.ErrorTextColorHex));
            }

            handling = EnumHandHandling.PreventDefault;
        }

        base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        long? designId = itemStack.GetCoinDesignId();

        if (designId == null)
        {
            // A blank trussell is named by its material, taken from the last part of its item
            // code.
            return LangUtils.Get("trussell-blank-{0}", Lang.Get($"material-{itemStack.Collectible.LastCodePart()}"));
        }

        Database.Entities.CoinDesign? design = api.ModLoader.GetModSystem<CoinageModSystem>().GetCoinDesign((long)designId);

        if (!string.IsNullOrEmpty(design?.Name))
        {
            return $"{base.GetHeldItemName(itemStack)} ({design.Name})";
        }

        // A design id whose design is not loaded yet, or has no name, shows a loading label.
        return LangUtils.Get("loading-design");
    }

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        Database.Entities.CoinDesign? itemDesign = inSlot.Itemstack.GetCoinDesign();

        if (itemDesign != null)
        {
            if (!string.IsNullOrEmpty(itemDesign.CreatedBy))
            {
                dsc.AppendLine(LangUtils.Get("designed-by-{0}", itemDesign.CreatedBy!).Colorize(Constants.LabelColorDesignedBy));
            }

            dsc.AppendLine(LangUtils.Get("design-id-{0}", itemDesign.Id).Colorize(Constants.LabelColorID));
        }

        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }

    public override bool MatchesForCrafting(ItemStack inputStack, IRecipeBase gridRecipe, IRecipeIngredient ingredient)
    {
        if (gridRecipe.Name.ToString() == "coinage:trussell-blank")
        {
            long? itemDesignId = inputStack?.GetCoinDesignId();
            int inputDurability = GetRemainingDurability(inputStack!);
            // The smoothing cost defaults to 100 when the item attributes do not set it.
            int requiredDurability = Attributes["smoothingDamageAmount"].AsInt(100);

            // Durability must exceed the cost: with the default 100, a trussell at 100 is rejected
            // and one at 101 matches.
            if (!itemDesignId.HasValue || inputDurability <= requiredDurability)
            {
                return false;
            }
        }

        return base.MatchesForCrafting(inputStack, gridRecipe, ingredient);
    }

    public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
    {
        // A dummy output slot gets no durability change.
        if (outputSlot is DummySlot)
        {
            return;
        }

        if (byRecipe.Name.ToString() == "coinage:trussell-blank")
        {
            ItemSlot trussellSlot = allInputslots.FirstOrDefault(s => s.Itemstack?.Collectible is ItemTrussell)!;

            int trussellDurability = GetRemainingDurability(trussellSlot.Itemstack);
            int smoothingDamageAmount = Attributes["smoothingDamageAmount"].AsInt(100);

            // Example: durability 250 and cost 100 give the blank output durability 150; at or
            // below the cost the output keeps its own durability.
            if (trussellDurability > smoothingDamageAmount)
            {
                outputSlot.Itemstack.Attributes.SetInt("durability", trussellDurability - smoothingDamageAmount);
            }
        }

        base.OnCreatedByCrafting(allInputslots, outputSlot, byRecipe);
    }

}
