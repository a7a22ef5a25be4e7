/*
 * Punch tool that carries a coin shape id. On the client, using a blank punch without sneaking
 * opens the coin shape dialog when the mod system grants coin-creation permission, and prints an
 * error message otherwise. The name and tooltip come from the shape. A grid recipe with a coinSize
 * attribute accepts only a punch whose shape size matches, and recipes whose name path contains
 * repair restore full durability.
 */
using System;
using System.Text;
using Coinage.Classes;
using Coinage.Classes.Enums;
using Coinage.Database.Entities;
using Coinage.Extensions;
using Coinage.Gui;
using Coinage.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace Coinage.Items;

internal sealed class ItemPunch : Item
{
    public const string Identifier = "punch";

    /// <summary>
    /// The last shape dialog opened from this item; it is disposed and replaced when another one is
    /// opened.
    /// </summary>
    private GuiCoinShaper? _dialog;

    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        // The create-shape hint is shown only while the held punch has no shape id.
        return base.GetHeldInteractionHelp(inSlot)
            .Append(
                new WorldInteraction
                {
                    MouseButton = EnumMouseButton.Right,
                    ActionLangCode = "coinage:itemhelp-create-shape",
                    ShouldApply = (interaction, blockSelection, entitySelection) =>
                    {
                        long? id = CollectibleUtils.GetCoinShapeId(inSlot.Itemstack);

                        return id is null;
                    },
                }
            );
    }

    public override void OnHeldInteractStart(
        ItemSlot slot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        EntitySelection entitySel,
        bool firstEvent,
        ref EnumHandHandling handling
    )
    {
        IPlayer? player = (byEntity as EntityPlayer)?.Player;

        // Only the client reacts here; sneaking, or a punch that already has a shape, falls
        // through to the base handling unchanged.
        if (api.IsClientSide() && !byEntity.Controls.Sneak)
        {
            long? id = CollectibleUtils.GetCoinShapeId(slot.Itemstack);
            bool alreadyStamped = id is not null;

            if (!alreadyStamped && player is not null)
            {
                CoinageModSystem modSystem = api.ModLoader.GetModSystem<CoinageModSystem>();
                bool canCreateCoin = modSystem.CanPlayerCreateCoin(player);

                if (canCreateCoin)
                {
                    // The earlier dialog is disposed first so the replaced instance is not left
                    // behind.
                    if (_dialog is not null)
                    {
                        _dialog.Dispose();
                    }

                    _dialog = new GuiCoinShaper((api as ICoreClientAPI)!);
                    _dialog.TryOpen();
                }
                else
                {
                    (api as ICoreClientAPI)?.ShowChatMessage(
                        LangUtils.Colorize(LangUtils.Get("no-coin-permission"), GuiStyle.ErrorTextColorHex)
                    );
                }

                // This is set for blank punches whether or not permission was granted, so the
                // default action does not also run.
                handling = EnumHandHandling.PreventDefaultAction;
            }
        }

        base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        long? id = CollectibleUtils.GetCoinShapeId(itemStack);

        // There are three cases. No shape id gives the blank name, a loaded shape with a name
        // appends that name in brackets, and an id whose shape is not available or has an empty
        // name shows the loading text.
        if (id is null)
        {
            return LangUtils.Get("punch-blank");
        }

        CoinShape? shape = CollectibleUtils.GetCoinShape(itemStack);
        string? name = shape?.Name;

        if (!string.IsNullOrEmpty(name))
        {
            return base.GetHeldItemName(itemStack) + $" ({name})";
        }

        return LangUtils.Get("loading-shape");
    }

    public override void GetHeldItemInfo(
        ItemSlot inSlot,
        StringBuilder dsc,
        IWorldAccessor world,
        bool withDebugInfo
    )
    {
        CoinShape? shapeData = CollectibleUtils.GetCoinShape(inSlot.Itemstack);

        if (shapeData is not null)
        {
            if (!string.IsNullOrEmpty(shapeData.CreatedBy))
            {
                dsc.AppendLine(
                    LangUtils.Colorize(LangUtils.Get("shaped-by-{0}", shapeData.CreatedBy), Constants.LabelColorShapedBy)
                );
            }

            // The size comes from the shape record rather than from the item code.
            dsc.AppendLine(LangUtils.Get("size-{0}", LangUtils.Get("size-" + shapeData.Size.AsShortString())));
            dsc.AppendLine(
                LangUtils.Colorize(LangUtils.Get("shape-id-{0}", shapeData.Id), Constants.LabelColorID)
            );
        }

        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }

    public override bool MatchesForCrafting(
        ItemStack inputStack,
        IRecipeBase recipe,
        IRecipeIngredient ingredient
    )
    {
        GridRecipe? gridRecipe = recipe as GridRecipe;

        // Only grid recipes can accept a punch; grid recipes without attributes use the base
        // matching.
        if (gridRecipe is null)
        {
            return false;
        }

        if (gridRecipe.Attributes is null)
        {
            return base.MatchesForCrafting(inputStack, gridRecipe, ingredient);
        }

        const string Key = "coinSize";
        string? shapeSize = gridRecipe.Attributes[Key].AsString(null);

        // A missing or unknown coinSize rejects the punch. With coinSize md, only a punch whose
        // shape is available and whose shape size short string is md will match.
        if (shapeSize is null || (!shapeSize.Equals("lg") && !shapeSize.Equals("md") && !shapeSize.Equals("sm")))
        {
            return false;
        }

        CoinShape? inputShape = CollectibleUtils.GetCoinShape(inputStack);

        if (inputShape is null)
        {
            return false;
        }

        // Also verify that input shape matches the recipe's size requirement
        if (inputShape.Size.AsShortString().Equals(shapeSize))
        {
            return true;
        }

        return false;
    }

    public override void OnCreatedByCrafting(
        ItemSlot[] allInputSlots,
        ItemSlot outputSlot,
        IRecipeBase byRecipe
    )
    {
        base.OnCreatedByCrafting(allInputSlots, outputSlot, byRecipe);

        if (outputSlot is DummySlot)
        {
            return;
        }

        // Any recipe whose name path contains repair counts as a repair.
        if (byRecipe.Name.Path.Contains("repair"))
        {
            // Restore durability for repairs
            int max = outputSlot.Itemstack.Collectible.GetMaxDurability(outputSlot.Itemstack);
            outputSlot.Itemstack.Collectible.SetDurability(outputSlot.Itemstack, max);
        }
    }
}
