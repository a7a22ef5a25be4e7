/*
 * Plain item whose only addition is its identifier constant.
 */
using Vintagestory.API.Common;

namespace Coinage.Items;

internal sealed class ItemAnvilDie : Item
{
    public const string Identifier = "anvildie";
}
