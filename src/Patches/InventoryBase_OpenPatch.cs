/*
 * Rewrites legacy coin and planchet items, whose item codes embed a circle or square shape, into
 * items without the shape in their code that carry the shape as a coin shape id attribute.
 * OpenPatch runs on the server whenever an inventory opens and passes each slot to
 * MigrateItemInSlot, which other patches also call. Player backpack inventories are handled
 * through their private bag inventory, whose slots are then saved back into the bags before the
 * inventory is reloaded.
 */
using System;
using System.Text.RegularExpressions;
using Coinage.Extensions;
using Coinage.Util;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using Vintagestory.Common;

namespace Coinage.Patches;

[HarmonyPatch(typeof(InventoryBase))]
class InventoryBase_OpenPatch
{
  /// <summary>
  /// Only mod-domain paths with a planchet or coin prefix, a circle or square segment and a
  /// trailing segment are migrated.
  /// </summary>
  private static readonly Regex LegacyItemMatcher = new(
    "(planchet|coin)-.+-(circle|square)-.+",
    RegexOptions.Compiled
  );
  /// <summary>
  /// Deleting this match from the full code drops the shape segment, giving the replacement item's
  /// code.
  /// </summary>
  private static readonly Regex ShapeMatcher = new(
    "(circle|square)-",
    RegexOptions.Compiled
  );

  [HarmonyPatch("Open")]
  [HarmonyPostfix]
  public static void OpenPatch(IPlayer player, InventoryBase __instance)
  {
    if (__instance.Api.IsServerSide() == false)
    {
      return;
    }

    foreach (ItemSlot slot in __instance)
    {
      if (__instance is InventoryPlayerBackpacks)
      {
        // bagInv is private, so it is read through reflection.
        var bag = (BagInventory)
          AccessTools
            .Field(typeof(InventoryPlayerBackpacks), "bagInv")
            .GetValue(__instance);

        foreach (ItemSlot s in bag)
        {
          MigrateItemInSlot(s, __instance);
        }

        // Writes the migrated bag slots back into the bag items, then reloads the inventory
        // against the world.
        bag.SaveSlotsIntoBags();
        __instance.AfterBlocksLoaded(__instance.Api.World);
      }
      else
      {
        MigrateItemInSlot(slot, __instance);
      }
    }
  }

  internal static void MigrateItemInSlot(
    ItemSlot slot,
    InventoryBase inventory
  )
  {
    var itemstack = slot.Itemstack;

    if (
      itemstack?.Collectible is null
      || itemstack.Class == EnumItemClass.Block
    )
      return;

    var item = itemstack.Item;

    if (
      item?.Code is { } code
      && code.Domain.Equals(Constants.ModDomain)
      && LegacyItemMatcher.IsMatch(code.Path)
    )
    {
      string path = code.Path;

      var replacement = new ItemStack(
        inventory.Api.World.GetItem(
          new AssetLocation(ShapeMatcher.Replace(code.ToString(), ""))
        ),
        itemstack.StackSize
      );

      // Copy the coin design id
      long? coinDesignId = CollectibleUtils.GetCoinDesignId(itemstack);
      if (coinDesignId is { })
      {
        replacement.Attributes.SetLong(CollectibleUtils.CoinDesignAttributeKey, coinDesignId.Value);
      }

      // Set shape ID value based on old enum ordering
      bool isSquare = StringUtil.ContainsFast(path, "square");
      // The last dash-separated segment is the size, expected to be sm, md or lg.
      var sizeCategory = path.Split('-')[^1];

      // Negative ids encode the legacy shapes: circles -6 to -4 and squares -3 to -1, small to
      // large; a square path ending in md gives -2.
      long? legacyShapeId = (isSquare, sizeCategory) switch
      {
        (false, "sm") => -6L,
        (false, "md") => -5L,
        (false, "lg") => -4L,
        (true, "sm") => -3L,
        (true, "md") => -2L,
        (true, "lg") => -1L,
        _ => null,
      };

      // An unrecognised size leaves the slot untouched, discarding the built replacement.
      if (legacyShapeId is null)
        return;

      CollectibleUtils.SetCoinShapeId(replacement, legacyShapeId.Value);

      slot.Itemstack = replacement;
      slot.MarkDirty();
    }
  }
}
