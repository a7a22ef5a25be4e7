using Coinage.Extensions;
using Coinage.Items;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Coinage.Patches;

/// <summary>
/// Patches the onTesselation method because it uses GetDefaultShapeMeshes, which renders
/// the standard colormap texture, whereas we can inject the coin design texture via the
/// item renderer.
/// </summary>
[HarmonyPatch(typeof(BlockEntityGroundStorage))]
class BlockEntityGroundStorage_OnTesselationPatch
{
  /// <summary>
  /// When the first occupied slot holds a metal disc, vanilla tessellation is skipped (return
  /// false). __result true keeps the default block mesh out while the registered renderer draws the
  /// stack.
  /// </summary>
  [HarmonyPatch("OnTesselation")]
  [HarmonyPrefix]
  public static bool OnTesselationPatch(
    ITerrainMeshPool mesher,
    ITesselatorAPI tesselator,
    BlockEntityGroundStorage __instance,
    InventoryGeneric ___inventory,
    ref bool __result
  )
  {
    if (
      ___inventory is { } && !___inventory.Empty &&
      ___inventory.FirstNonEmptySlot.Itemstack.Collectible is ItemShapableMetalDisc
    )
    {
      __instance.UseRenderer = true;
      CoinageModSystem.StaticSelf?.GroundStorageCoinStackRenderer.RegisterStorage(
        __instance
      );

      __result = true;

      return false;
    }

    return true;
  }

  /// <summary>
  /// Unregisters on the client so the renderer stops drawing a disposed storage.
  /// </summary>
  [HarmonyPatch("Dispose")]
  [HarmonyPostfix]
  public static void OnDisposePatch(BlockEntityGroundStorage __instance, ICoreAPI ___Api)
  {
    if (___Api.IsClientSide())
    {
      CoinageModSystem.StaticSelf?.GroundStorageCoinStackRenderer.UnregisterStorage(__instance);
    }
  }
}
