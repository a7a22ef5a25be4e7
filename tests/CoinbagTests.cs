/*
 * Places a coin bag at Pos and gives the player ten small copper coins. Each interaction sets
 * sneak and sprint, interacts with the bag and reports the held stack size, so coins going in or
 * out show as the hand shrinking or growing. Further checks cover the block info text, the cached
 * mesh for the shape chosen by the fill, the retrieve-only bag across a save and load, and a
 * client bag following a fill changed only on the server.
 */
using Coinage.BlockEntities;
using Coinage.Systems;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace Coinage.Tests;

public class CoinbagTests
{
    static readonly BlockPos Pos = new(0, 1, 0);

    [Fact]
    public void CoinsGoInAndOutAndTheBagFollowsItsFill()
    {
        using var test = new TestHost();
        var host = test.Host;
        // The player stands east of the bag, and the block info is then expected to show an angle
        // of PI/2.
        host.ServerPlayer.Entity.Pos.X = host.ClientPlayer.Entity.Pos.X = 5.5;
        host.ServerPlayer.Entity.Pos.Z = host.ClientPlayer.Entity.Pos.Z = 0.5;
        host.PlaceBlock("coinage:coinbag", Pos);
        var hand = GiveCoins(host);

        // Sneak alone puts one coin in (10 to 9), and sneak with sprint puts the rest (9 to 0),
        // leaving ten coins in the bag.
        Assert.Equal(9, Interact(host, true, false, hand));
        Assert.Equal(0, Interact(host, true, true, hand));
        // The shape and angle lines are read after the client is switched to creative.
        host.ClientPlayer.WorldData.CurrentGameMode = EnumGameMode.Creative;
        string info = host.GetBlockInfo(Pos);
        Assert.Contains("- 10x ", info);
        Assert.Contains("current shape: coinbag2", info);
        Assert.Contains($"angle: {GameMath.PIHALF}", info);
        Assert.True(host.ClientApi.ModLoader.GetModSystem<CoinageMeshCacheSystem>().TryGetMesh("coinbag2", out var mesh) && mesh.VerticesCount > 0);

        // Neither control takes one coin back (1), and sprint alone takes the rest (10). The
        // emptied bag reports coinbag1 again.
        Assert.Equal(1, Interact(host, false, false, hand));
        Assert.Equal(10, Interact(host, false, true, hand));
        Assert.Contains("current shape: coinbag1", host.GetBlockInfo(Pos));
    }

    [Fact]
    public void RetrieveOnlyBagRefusesPutsInSurvivalEvenAfterLoading()
    {
        using var test = new TestHost();
        var host = test.Host;
        host.PlaceBlock("coinage:coinbag-retrieveonly", Pos);
        var hand = GiveCoins(host);

        // In survival the retrieve-only bag refuses a sneak and sprint put, so the hand keeps all
        // ten and the bag stays empty.
        Assert.Equal(10, Interact(host, true, true, hand));
        Assert.Contains("Empty", host.GetBlockInfo(Pos));
        // Creative mode may still put into it: one coin goes in.
        host.ServerPlayer.WorldData.CurrentGameMode = host.ClientPlayer.WorldData.CurrentGameMode = EnumGameMode.Creative;
        Assert.Equal(9, Interact(host, true, false, hand));
        host.ServerPlayer.WorldData.CurrentGameMode = host.ClientPlayer.WorldData.CurrentGameMode = EnumGameMode.Survival;
        // Writing the block entity to a tree and reading it back acts as a save and load. Puts are
        // still refused afterwards, while a plain take works (9 to 10).
        var bag = host.ServerApi.World.BlockAccessor.GetBlockEntity(Pos);
        var tree = new TreeAttribute();
        bag.ToTreeAttributes(tree);
        bag.FromTreeAttributes(tree, host.ServerApi.World);
        Assert.Equal(9, Interact(host, true, true, hand));
        Assert.Equal(10, Interact(host, false, false, hand));
    }

    [Fact]
    public void ClientBagFollowsAFillChangedOnTheServerAlone()
    {
        using var test = new TestHost();
        var host = test.Host;
        host.PlaceBlock("coinage:coinbag", Pos);
        GiveCoins(host);
        // The put is made by calling the server block entity directly with sneak held. The tick
        // then carries the new fill to the client.
        host.SetControls(sneak: true);

        ((BECoinbag)host.ServerApi.World.BlockAccessor.GetBlockEntity(Pos)).OnBlockInteractStart(host.ServerPlayer, new BlockSelection { Position = Pos });
        host.Tick();

        var pool = new ITerrainMeshPool();
        host.ClientApi.World.BlockAccessor.GetBlockEntity(Pos).OnTesselation(pool, host.ClientApi.Tesselator);
        // The client mesh's highest vertex must sit at 5/16, to three decimals, once the client is
        // retessellated with the synced fill.
        Assert.Equal(5 / 16f, Enumerable.Range(0, pool.Meshes[0].VerticesCount).Max(i => pool.Meshes[0].xyz[i * 3 + 1]), 3);
    }

    /// <summary>
    /// Gives ten small copper coins with coinType 1 and coinShape -1 in slot 0 and returns the
    /// server's active slot. Every count in these tests is therefore read on the server.
    /// </summary>
    static ItemSlot GiveCoins(GameHost host)
    {
        host.GiveItem(0, "coinage:coin-copper-sm", 10, s =>
        {
            s.Attributes.SetLong("coinType", 1);
            s.Attributes.SetLong("coinShape", -1);
        });
        return host.ServerPlayer.InventoryManager.ActiveHotbarSlot;
    }

    /// <summary>
    /// Sets both controls before the interaction, so every call chooses its own mode and the stack
    /// size read afterwards reflects that interaction only.
    /// </summary>
    static int Interact(GameHost host, bool sneak, bool sprint, ItemSlot hand)
    {
        host.SetControls(sneak, sprint);
        host.InteractBlock(Pos);
        return hand.StackSize;
    }
}
