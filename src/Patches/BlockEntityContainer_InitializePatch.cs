using Coinage.Extensions;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Coinage.Patches;

/// <summary>
/// Migrates legacy coin items held in container inventories when the block entity
/// is initialized on the server.
/// </summary>

[HarmonyPatch(typeof(BlockEntityContainer))]
class BlockEntityContainer_InitializePatch
{
  /// <summary>
  /// Postfix, so the inventory is already set up. Runs only on the server and migrates each
  /// non-empty slot in place.
  /// </summary>
  [HarmonyPatch("Initialize")]
  [HarmonyPostfix]
  public static void InitializePatch(ICoreAPI api, BlockEntityContainer __instance)
  {
    if (api.IsServerSide() == false)
    {
      return;
    }

    // Null or empty inventories are skipped before iterating.
    if (__instance.Inventory is { } && __instance.Inventory.Empty == false)
    {
      foreach (ItemSlot slot in __instance.Inventory)
      {
        if (slot.Empty == false)
        {
          InventoryBase_OpenPatch.MigrateItemInSlot(slot, __instance.Inventory);
        }
      }
    }
  }
}
