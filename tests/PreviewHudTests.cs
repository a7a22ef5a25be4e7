/*
 * Checks the design preview HUD on the client as the active hotbar slot changes. The preview
 * position is set in config before the player joins, and design 1 and shape 1 are created. Slots 0
 * and 2 hold the item with that id, slot 1 an anvil die and slot 3 nothing. Selecting a designed
 * item opens one HUD at the configured corner. Selecting the other designed item keeps a single
 * HUD, while the die or the empty slot closes it. The HUD survives 3000 ms of ticks but is closed
 * after 3.6 s of real time and one tick.
 */
using Coinage.Classes.Enums;
using Coinage.Database.Entities;
using Coinage.Gui;
using Vintagestory.API.MathTools;
using Xunit;

namespace Coinage.Tests;

public class PreviewHudTests
{
    [Theory]
    [InlineData("coinage:trussell-copper", "coinType", EnumDesignPreviewPosition.TopRight, 1160, 10)]
    [InlineData("coinage:punch-copper", "coinShape", EnumDesignPreviewPosition.Center, 860, 720)]
    internal void PreviewHudOpensOnTheSlotChangeWhereTheConfigSaysAndCloses(string code, string attribute, EnumDesignPreviewPosition position, int x, int y)
    {
        using var test = new TestHost(start: false);
        test.Host.Start();
        test.Server.Config.DesignPreviewPosition = position;
        test.Host.JoinPlayer("Tester");
        test.Server.CreateCoinDesign(new CoinDesign { Name = "Crown", CreatedBy = "Tester", VoxelMap = new ushort[16] });
        test.Server.CreateCoinShape(new CoinShape { Name = "Square", CreatedBy = "Tester", ShapePoints = [new(2, 2), new(14, 2), new(14, 14), new(2, 14)], DesignScale = 0.5f });
        test.Host.GiveItem(0, code, 1, stack => stack.Attributes.SetLong(attribute, 1));
        test.Host.GiveItem(1, "coinage:anvildie-copper");
        test.Host.GiveItem(2, code, 1, stack => stack.Attributes.SetLong(attribute, 1));

        test.Host.SetActiveSlot(0);
        var hud = Assert.Single(test.Host.ClientApi.Gui.OpenedGuis.OfType<HudElementPreviewBox>());
        // TopRight is expected at (1160, 10) and Center at (860, 720).
        Assert.Equal((x, y), ((int)hud.SingleComposer.Bounds.renderX, (int)hud.SingleComposer.Bounds.renderY));
        test.Host.SetActiveSlot(2);
        Assert.Single(test.Host.ClientApi.Gui.OpenedGuis);
        test.Host.SetActiveSlot(1);
        Assert.Empty(test.Host.ClientApi.Gui.OpenedGuis);
        test.Host.SetActiveSlot(2);
        test.Host.SetActiveSlot(3);
        Assert.Empty(test.Host.ClientApi.Gui.OpenedGuis);

        test.Host.SetActiveSlot(2);
        test.Host.TickFor(3000);
        Assert.Single(test.Host.ClientApi.Gui.OpenedGuis);
        // Real sleep is used here, so closing depends on elapsed wall time rather than ticks.
        Thread.Sleep(3600);
        test.Host.Tick();
        Assert.Empty(test.Host.ClientApi.Gui.OpenedGuis);
    }
}
