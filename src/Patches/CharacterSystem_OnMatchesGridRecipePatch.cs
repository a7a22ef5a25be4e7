/*
 * Postfix on grid-recipe matching: once a recipe has matched and its output is in the mod domain,
 * the match is kept only for players allowed to create coins, and only when the config demands
 * that permission.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Coinage.Patches;

[HarmonyPatch(typeof(CharacterSystem))]
class CharacterSystem_OnMatchesGridRecipePatch
{
  [HarmonyPatch("Event_MatchesGridRecipe")]
  [HarmonyPostfix]
  public static void OnMatchesGridRecipePatch(
    IPlayer player,
    GridRecipe recipe,
    ItemSlot[] ingredients,
    int gridWidth,
    ref bool __result
  )
  {
    // A failed match stays failed; only successful matches are rechecked.
    if (__result == false)
    {
      return;
    }

    if (recipe.Output.Code.Domain.Equals(Constants.ModDomain))
    {
      if (
        CoinageModSystem.StaticSelf?.Config?.RequireCreateCoinPermissionToCraftCoinageItems
        == true
      )
      {
        __result = CoinageModSystem.StaticSelf.CanPlayerCreateCoin(player);
      }
    }
  }
}
