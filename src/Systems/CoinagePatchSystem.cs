/*
 * Applies every Harmony patch in the assembly under the coinage id when the mod starts on either
 * side, and removes them on dispose. Patched prevents patching twice and skips unpatching when
 * nothing was applied.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace Coinage.Systems;

internal class CoinagePatchSystem : ModSystem
{
  private bool Patched;

  private Harmony _harmonyInstance;

  public override bool ShouldLoad(EnumAppSide forSide) => true;

  public override void Start(ICoreAPI api)
  {
    base.Start(api);

    PatchMethods(api);
  }

  private void PatchMethods(ICoreAPI api)
  {
    if (Patched == false)
    {
      _harmonyInstance ??= new Harmony("coinage");

      _harmonyInstance.PatchAll();

      _harmonyInstance.GetPatchedMethods();

      Patched = true;
    }
  }

  public override void Dispose()
  {
    base.Dispose();

    if (Patched)
    {
      // Unpatches only the patches registered under the coinage id.
      _harmonyInstance.UnpatchAll("coinage");
      _harmonyInstance = null;
      Patched = false;
    }
  }
}
