using Coinage.Database.Entities;
using Coinage.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Host;
using Xunit;

namespace Coinage.Tests;

public class AdminPanelTests
{
    /// <summary>
    /// Assumes every cell the panel creates is text-based, and reads its label.
    /// </summary>
    static string[] Cells(GuiCoinAdmin panel) =>
        panel.SingleComposer.GetCellList<long>("list").elementCells.Cast<GuiElementTextBase>().Select(cell => cell.Text).ToArray();

    [Fact]
    public void AdminCommandOpensPanelListingEveryIdByNameAfterARestart()
    {
        using var test = new TestHost();
        test.Server.CreateCoinDesign(new CoinDesign { Name = "eagle", VoxelMap = new ushort[16] });
        test.Server.CreateCoinDesign(new CoinDesign { Name = "owl", VoxelMap = new ushort[16] });
        test.Server.CreateCoinShape(new CoinShape { Name = "round", ShapePoints = [new(0, 0), new(8, 0), new(0, 8)] });
        test.Server.CreateCoinShape(new CoinShape { Name = "oval", ShapePoints = [new(0, 0), new(9, 0), new(0, 9)] });
        // The server is stopped and a new host is opened on the same data path, so the names must
        // come from stored data.
        test.Stop();

        var host = new GameHost(TestHost.ModFolder, test.DataPath);
        host.Start();
        // The command fails without controlserver; see the last test.
        host.JoinPlayer("Tester", Privilege.controlserver, Privilege.chat);
        Assert.Equal(EnumCommandStatus.Success, host.RunCommand("/coin admin").Status);
        // Leaves time for the request and its reply before the list is read.
        host.TickFor(1000);
        var panel = host.ClientApi.Gui.OpenedGuis.OfType<GuiCoinAdmin>().Single();
        Assert.Equal(["eagle", "owl"], Cells(panel));
        // Passing true runs the tab handler, which swaps the list to shapes.
        panel.SingleComposer.Elements.OfType<GuiElementHorizontalTabs>().Single().SetValue(1, true);
        host.TickFor(1000);
        Assert.Equal(["round", "oval"], Cells(panel));
        host.Stop();
    }

    [Fact]
    public void LongListScrollsToItsLastCell()
    {
        using var test = new TestHost();
        for (int i = 0; i < 12; i++)
        {
            test.Server.CreateCoinDesign(new CoinDesign { Name = "design" + i, VoxelMap = new ushort[16] });
        }

        test.Host.RunCommand("/coin admin");
        test.Host.TickFor(500);
        var panel = test.Host.ClientApi.Gui.OpenedGuis.OfType<GuiCoinAdmin>().Single();
        panel.SingleComposer.GetScrollbar("scrollbar").ScrollToBottom();

        var list = panel.SingleComposer.GetCellList<long>("list");
        var last = list.elementCells.Last().Bounds;
        // Each cell adds its outer height plus 5 spacing, so this sum is the list's full height
        // plus its offset. With the scrollbar at the bottom, it must come out at 300.
        Assert.Equal(300, list.Bounds.fixedY + last.fixedY + last.OuterHeight + 5, 3);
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
        // Built directly, so the data request still goes out and the server has to refuse it.
        var panel = new GuiCoinAdmin(test.Host.ClientApi);
        test.Host.TickFor(500);

        Assert.Empty(Cells(panel));
        Assert.Contains(log, line => line.EndsWith("Tester attempted to request all coin data without proper permissions"));
    }
}
