using Coinage.BlockEntities;
using Coinage.Gui;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Coinage.Tests;

public class AnvilPileTests
{
    static readonly BlockPos Pos = new(0, 1, 0);

    [Fact]
    public void HammerHitStampsCoinFromPlanchetOncePerCooldown()
    {
        using var test = new TestHost();
        var pile = SetUpPile(test, "game:hammer-copper", "coinage:planchet-copper-sm", 5);

        // The second hit falls inside the cooldown, so only one coin drops and one planchet is
        // used (5 to 4).
        test.Host.InteractBlock(Pos, 0, 1);
        test.Host.InteractBlock(Pos, 0, 1);

        var coin = Assert.Single(Dropped(test.Host)).Itemstack;
        Assert.Equal("coinage:coin-copper-sm", coin.Collectible.Code.ToString());
        // 7 comes from the trussell given in slot 10, and the shape from the planchet's -1.
        Assert.Equal(7, coin.Attributes.GetLong("coinType"));
        Assert.Equal(-1, coin.Attributes.GetLong("coinShape"));
        Assert.Equal(4, pile.Inventory[1].StackSize);
    }

    [Fact]
    public void WeakerHammerIsRefused()
    {
        using var test = new TestHost();
        var pile = SetUpPile(test, "game:hammer-stone", "coinage:planchet-copper-sm", 5);

        test.Host.InteractBlock(Pos, 0, 1);

        Assert.Contains(test.Host.ServerPlayer.IngameErrors, e => e.StartsWith("need-better-hammer"));
        Assert.Empty(Dropped(test.Host));
        Assert.Equal(5, pile.Inventory[1].StackSize);
    }

    [Fact]
    public void BlankTrussellInPlanchetSlotTakesTheDesign()
    {
        using var test = new TestHost();
        var pile = SetUpPile(test, "game:hammer-iron", "coinage:trussell-silver", 1);

        test.Host.InteractBlock(Pos, 0, 1);

        Assert.Equal(7, pile.Inventory[1].Itemstack.Attributes.GetLong("coinType"));
        Assert.Empty(Dropped(test.Host));
    }

    /// <summary>
    /// Waits one full cooldown before returning, so each test's first hit is outside it.
    /// </summary>
    static BEAnvilPile SetUpPile(TestHost test, string hammer, string planchetSlotItem, int quantity)
    {
        var host = test.Host;
        host.PlaceBlock("coinage:pile-ns", Pos);
        Assert.True(host.InteractBlock(Pos));
        var dialog = host.ClientApi.Gui.OpenedGuis.OfType<GuiAnvilPile>().Single();
        host.GiveItem(0, "coinage:anvildie-copper");
        Click(host, dialog, "anvilSlot");
        host.GiveItem(0, planchetSlotItem, quantity, s => s.Attributes.SetLong("coinShape", -1));
        Click(host, dialog, "planchetSlot");
        host.GiveItem(10, "coinage:trussell-copper", 1, s => s.Attributes.SetLong("coinType", 7));
        host.GiveItem(0, hammer);
        Thread.Sleep(test.Server.Config.HammerCooldownMilliseconds);
        return (BEAnvilPile)host.ServerApi.World.BlockAccessor.GetBlockEntity(Pos);
    }

    static void Click(GameHost host, GuiAnvilPile dialog, string slotGrid)
    {
        var bounds = dialog.SingleComposer.GetSlotGrid(slotGrid).Bounds;
        // One pixel inside the grid's corner hits its first slot. The tick lets the move reach the
        // server.
        dialog.OnMouseDown(new((int)bounds.renderX + 1, (int)bounds.renderY + 1, EnumMouseButton.Left));
        host.Tick();
    }

    static EntityItem[] Dropped(GameHost host) => host.ServerApi.World.LoadedEntities.Values.OfType<EntityItem>().ToArray();
}
