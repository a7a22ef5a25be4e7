using Coinage.Classes;
using Coinage.Extensions;
using Coinage.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Xunit;

namespace Coinage.Tests;

public class CoinDesignerTests
{
    internal static T Open<T>(TestHost test, string code) where T : GuiDialog
    {
        test.Host.GiveItem(0, code);
        test.Host.SetActiveSlot(0);
        test.Host.UseHeldItem();
        return test.Host.ClientApi.Gui.OpenedGuis.OfType<T>().Single();
    }

    internal static void Drag(GuiDialog dialog, string key, double x1, double y1, double x2, double y2, EnumMouseButton button = EnumMouseButton.Left)
    {
        var bounds = dialog.SingleComposer.GetCustomDraw(key).Bounds;
        MouseEvent At(double x, double y) => new((int)(bounds.renderX + x), (int)(bounds.renderY + y), button);
        dialog.OnMouseMove(At(x1, y1));
        dialog.OnMouseDown(At(x1, y1));
        for (int step = 1; step <= 10; step++)
        {
            dialog.OnMouseMove(At(x1 + (x2 - x1) * step / 10, y1 + (y2 - y1) * step / 10));
        }
        dialog.OnMouseUp(At(x2, y2));
    }

    static void DragSquares(GuiDialog dialog, int x1, int y1, int x2, int y2) => Drag(dialog, "grid", 11 + x1 * 22, 11 + y1 * 22, 11 + x2 * 22, 11 + y2 * 22);

    [Fact]
    public void DesignMadeInTheDesignerIsStoredAndWrittenOnTheTrussell()
    {
        using var test = new TestHost();
        var dialog = Open<GuiCoinDesigner>(test, "coinage:trussell-copper");
        dialog.SingleComposer.GetTextInput("coinName").SetValue(" Crown ");
        DragSquares(dialog, 2, 3, 2, 3);
        DragSquares(dialog, 5, 0, 7, 0);
        dialog.SingleComposer.GetButton("createButton").Press();
        test.Host.TickFor(100);

        var design = test.Server.CoinDesignDB.GetCoinDesign(1);
        Assert.Equal(("Crown", "Tester"), (design.Name, design.CreatedBy));
        Assert.Equal(4, Enumerable.Range(0, 256).Count(i => design.VoxelMap.HasBitSet(i % 16, i / 16)));
        Assert.True(design.VoxelMap.HasBitSet(2, 3) && design.VoxelMap.HasBitSet(6, 0));
        Assert.Equal(1, test.Host.ServerPlayer.InventoryManager.Hotbar[0].Itemstack.Attributes.GetLong("coinType"));
        Assert.Equal(1, test.Host.ClientPlayer.InventoryManager.Hotbar[0].Itemstack.Attributes.GetLong("coinType"));
        Assert.Equal("Crown", test.Client.GetCoinDesign(1).Name);
        Assert.Empty(test.Host.ClientApi.Gui.OpenedGuis);
    }

    [Fact]
    public void EmptyNameWarnsAndSendsNothingAndResetClears()
    {
        using var test = new TestHost();
        var dialog = Open<GuiCoinDesigner>(test, "coinage:trussell-copper");
        DragSquares(dialog, 4, 4, 4, 4);
        dialog.SingleComposer.GetButton("createButton").Press();
        test.Host.TickFor(100);

        Assert.Equal(Lang.Get("coinage:designer-empty-name-warning"), dialog.SingleComposer.GetDynamicText("nameError").Text);
        Assert.Equal(0, test.Server.CoinDesignDB.CountCoinDesigns());

        dialog.SingleComposer.GetTextInput("coinName").SetValue("Crown");
        dialog.SingleComposer.GetButton("resetButton").Press();
        test.Host.Tick();
        Assert.Equal("", dialog.SingleComposer.GetTextInput("coinName").Text);
        dialog.SingleComposer.GetTextInput("coinName").SetValue("Plain");
        dialog.SingleComposer.GetButton("createButton").Press();
        test.Host.TickFor(100);
        Assert.Equal(new ushort[16], test.Server.CoinDesignDB.GetCoinDesign(1).VoxelMap);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DesignGoesOnTheBlankTrussellLeftInTheInventoryElseOnANewOne(bool trussellGone)
    {
        using var test = new TestHost();
        var dialog = Open<GuiCoinDesigner>(test, "coinage:trussell-copper");
        test.Host.GiveItem(1, "coinage:anvildie-copper");
        dialog.SingleComposer.GetTextInput("coinName").SetValue("Crown");
        dialog.SingleComposer.GetButton("createButton").Press();
        test.Host.SetActiveSlot(1);
        if (trussellGone)
        {
            test.Host.ServerPlayer.InventoryManager.Hotbar[0].Itemstack = null;
        }
        test.Host.TickFor(100);

        Assert.Equal(1, test.Host.ClientPlayer.InventoryManager.Hotbar[0].Itemstack.Attributes.GetLong("coinType"));
    }

    [Theory]
    [InlineData("coinage:trussell-copper", nameof(Config.CreateCoinPrivilege), "createcoin")]
    [InlineData("coinage:punch-copper", nameof(Config.CreateCoinCharacterClass), "smith")]
    [InlineData("coinage:punch-copper", nameof(Config.CreateCoinTrait), "minter")]
    public void PlayerTheConfigRefusesGetsAMessageAndNoDialog(string code, string setting, string value)
    {
        using var test = new TestHost(start: false);
        test.Host.Start();
        typeof(Config).GetProperty(setting).SetValue(test.Server.Config, value);
        test.Host.JoinPlayer("Tester", Privilege.chat);
        test.Host.ClientPlayer.Entity.WatchedAttributes.SetString("characterClass", "commoner");
        test.Host.GiveItem(0, code);
        test.Host.SetActiveSlot(0);
        test.Host.UseHeldItem();

        Assert.Empty(test.Host.ClientApi.Gui.OpenedGuis);
        Assert.Contains(Lang.Get("coinage:no-coin-permission"), Assert.Single(test.Host.ClientApi.ChatMessages));
    }
}
