using Coinage.Database.Entities;
using Coinage.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Xunit;

namespace Coinage.Tests;

public class AdminPanelTests
{
    static string[] Cells(GuiCoinAdmin panel) =>
        panel.SingleComposer.GetCellList<long>("list").elementCells.Cast<GuiElementTextBase>().Select(cell => cell.Text).ToArray();

    static void PickTab(GuiCoinAdmin panel, int index, TestHost test)
    {
        panel.SingleComposer.Elements.OfType<GuiElementHorizontalTabs>().Single().SetValue(index, true);
        test.Host.TickFor(500);
    }

    [Fact]
    public void AdminCommandOpensPanelListingEveryId()
    {
        using var test = new TestHost();
        test.Server.CreateCoinDesign(new CoinDesign { Name = "eagle", VoxelMap = new ushort[16] });
        test.Server.CreateCoinShape(new CoinShape { Name = "round", ShapePoints = [new(0, 0), new(8, 0), new(0, 8)] });
        test.Server.CoinDesignDB.CreateCoinDesign(new CoinDesign { Name = "owl", VoxelMap = new ushort[16] });
        test.Server.CoinShapeDB.CreateCoinShape(new CoinShape { Name = "oval", ShapePoints = [new(0, 0), new(9, 0), new(0, 9)] });

        Assert.Equal(EnumCommandStatus.Success, test.Host.RunCommand("/coin admin").Status);
        test.Host.TickFor(500);
        var panel = test.Host.ClientApi.Gui.OpenedGuis.OfType<GuiCoinAdmin>().Single();

        Assert.Equal(["eagle", ""], Cells(panel));
        PickTab(panel, 1, test);
        Assert.Equal(["round", ""], Cells(panel));
        PickTab(panel, 0, test);
        Assert.Equal(["eagle", "owl"], Cells(panel));
        PickTab(panel, 1, test);
        Assert.Equal(["round", "oval"], Cells(panel));
    }

    [Fact]
    public void EmptyDatabaseOpensAnEmptyPanel()
    {
        using var test = new TestHost();

        test.Host.RunCommand("/coin admin");
        test.Host.TickFor(500);

        Assert.Empty(Cells(test.Host.ClientApi.Gui.OpenedGuis.OfType<GuiCoinAdmin>().Single()));
    }

    [Fact]
    public void PlayerWithoutControlserverGetsNoData()
    {
        using var test = new TestHost(privileges: Privilege.chat);
        test.Server.CreateCoinDesign(new CoinDesign { Name = "eagle", VoxelMap = new ushort[16] });
        var log = new List<string>();
        test.Host.Logged += log.Add;

        Assert.Equal(EnumCommandStatus.Error, test.Host.RunCommand("/coin admin").Status);
        Assert.Empty(test.Host.ClientApi.Gui.OpenedGuis);
        var panel = new GuiCoinAdmin(test.Host.ClientApi);
        test.Host.TickFor(500);

        Assert.Empty(Cells(panel));
        Assert.Contains(log, line => line.EndsWith("Tester attempted to request all coin data without proper permissions"));
    }
}
