/*
 * Places a small birch display stand and checks how a coin moves between the hand and its slots. A
 * coin put through selection box 2 lands in inventory slot 1 and is rendered centred on x = 0.5.
 * Selection box 0 describes the stand itself. A second interaction on the same box returns the
 * coin to the hotbar, and a direct server interaction then uploads exactly one new mesh on the
 * client. A planchet placed on the stand is logged with its slot id.
 */
using Coinage.BlockEntities;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace Coinage.Tests;

public class DisplayStandTests
{
    [Fact]
    public void CoinGoesOnTheChosenSlotIsRenderedAndComesBack()
    {
        using var test = new TestHost();
        var host = test.Host;
        var pos = new BlockPos(0, 1, 0);
        var stand = new ItemStack(host.ServerApi.World.GetBlock(new AssetLocation("coinage:displaystand")));
        stand.Attributes.SetString("type", "small");
        stand.Attributes.SetString("material", "birch");
        host.PlaceBlock("coinage:displaystand", pos, stand);
        host.GiveItem(0, "coinage:coin-copper-sm", 1, s =>
        {
            s.Attributes.SetLong("coinType", 1);
            s.Attributes.SetLong("coinShape", -1);
        });
        var inventory = ((BEDisplayStand)host.ServerApi.World.BlockAccessor.GetBlockEntity(pos)).Inventory;

        // Selection box 2 is mapped to inventory slot 1.
        Assert.True(host.InteractBlock(pos, 2));

        Assert.Equal(1, inventory[1].StackSize);
        Assert.Equal(1, inventory.Count(s => !s.Empty));
        // The newest uploaded mesh must be the coin's. The midpoint of its x extent, 0.5, shows it
        // is centred along x.
        var mesh = Assert.IsType<MultiTextureMeshRef>(host.ClientApi.Render.UploadedMeshes.Last()).Data;
        var xs = Enumerable.Range(0, mesh.VerticesCount).Select(i => mesh.xyz[i * 3]).ToArray();
        Assert.Equal(0.5f, (xs.Min() + xs.Max()) / 2, 3);
        Assert.Equal(inventory[1].Itemstack.GetName(), host.GetBlockInfo(pos, 2).Trim());
        Assert.Contains("Empty", host.GetBlockInfo(pos, 3));
        // The stand's own info lists its material and the three coin slots of the small type.
        Assert.Matches("Material: Birch\\s+Coin slots: 3", host.GetBlockInfo(pos, 0));

        Assert.True(host.InteractBlock(pos, 2));

        Assert.True(inventory.Empty);
        Assert.Equal(1, host.ServerPlayer.InventoryManager.Hotbar.Sum(s => s.StackSize));
        // No loaded entities means the coin went back to the hand rather than being dropped.
        Assert.Empty(host.ServerApi.World.LoadedEntities);

        // The interaction is called on the server's block entity directly, and the tick must bring
        // exactly one new mesh upload to the client.
        int uploaded = host.ClientApi.Render.UploadedMeshes.Count;
        ((BEDisplayStand)host.ServerApi.World.BlockAccessor.GetBlockEntity(pos)).OnInteract(host.ServerPlayer, new BlockSelection { Position = pos, SelectionBoxIndex = 2 });
        host.Tick();
        Assert.Equal(uploaded + 1, host.ClientApi.Render.UploadedMeshes.Count);

        var log = new List<string>();
        // Every log line is collected so the put of the planchet can be found by its text.
        host.Logged += log.Add;
        host.GiveItem(0, "coinage:planchet-copper-sm");
        Assert.True(host.InteractBlock(pos, 2));
        Assert.Equal("coinage:planchet-copper-sm", inventory[2].Itemstack.Collectible.Code.ToString());
        Assert.Contains(log, line => line.EndsWith("Put 1x coinage:planchet-copper-sm into DisplayStand slotid 2 at 0, 1, 0."));
    }
}
