/*
 * Starts the mod with a prepared config file and checks that blocks, block entities, items, the
 * network channel, data files, the shader and Harmony patches are all in place. Stopping must
 * write the config back and remove the patches. A second test copies modinfo.json with one
 * identity field changed and expects start-up to throw UnauthorizedAccessException.
 */
using Coinage.Classes;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Coinage.Tests;

public class ModStartTests
{
    [Fact]
    public void ModStartsOnBothSidesAndStopsCleanly()
    {
        // The host is started later so the config file exists before the mod reads it.
        using var test = new TestHost(start: false);
        Directory.CreateDirectory(Path.Combine(test.DataPath, "ModConfig"));
        File.WriteAllText(Path.Combine(test.DataPath, "ModConfig", "coinage.json"), JsonConvert.SerializeObject(new Config { HammerCooldownMilliseconds = 1234 }));
        test.Host.Start();
        test.Host.JoinPlayer("Tester");

        Assert.Contains("coinpress", test.Host.ServerApi.BlockClasses.Keys);
        Assert.Contains("bepile", test.Host.ClientApi.BlockEntityClasses.Keys);
        Assert.Contains("trussell", test.Host.ClientApi.ItemClasses.Keys);
        Assert.NotNull(test.Host.ServerApi.Network.GetChannel("coinage_network"));
        Assert.NotNull(test.Host.ClientApi.Network.GetChannel("coinage_network"));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(test.DataPath, "ModData", "coinage")).Length);
        // The value written to the file reaches the client side's mod system.
        Assert.Equal(1234, test.Client.Config.HammerCooldownMilliseconds);
        Assert.True(test.Host.ClientApi.Shader.GetProgramByName("instancedcoin").Compiled);
        Assert.True(Harmony.HasAnyPatches("coinage"));

        // The file is deleted before stopping, so finding it afterwards shows that stopping writes
        // the config.
        File.Delete(Path.Combine(test.DataPath, "ModConfig", "coinage.json"));
        test.Stop();

        Assert.True(File.Exists(Path.Combine(test.DataPath, "ModConfig", "coinage.json")));
        Assert.False(Harmony.HasAnyPatches("coinage"));
    }

    [Theory]
    [InlineData("authors", "[\"someoneelse\"]")]
    [InlineData("modid", "\"coinage2\"")]
    [InlineData("name", "\"Coins\"")]
    public void ModinfoWithOtherIdentityIsRefused(string field, string value)
    {
        // A temporary mod folder is used so only the copied modinfo.json differs from the real mod
        // folder.
        string folder = Path.Combine(Path.GetTempPath(), "coinage-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var info = JObject.Parse(File.ReadAllText(Path.Combine(TestHost.ModFolder, "modinfo.json")));
        info[field] = JToken.Parse(value);
        File.WriteAllText(Path.Combine(folder, "modinfo.json"), info.ToString());
        using var test = new TestHost(start: false, modFolder: folder);

        Assert.Throws<UnauthorizedAccessException>(() => test.Host.Start());
        Directory.Delete(folder, true);
    }
}
