/*
 * Wraps a GameHost with a fresh temporary data folder per instance and the mod folder named by the
 * assembly's ModFolder metadata. By default it starts the host and joins "Tester" with
 * controlserver and chat privileges. Server and Client return the mod system of each side. Dispose
 * stops the host unless Stop already did and deletes the data folder. Tests in the assembly run
 * one at a time, since they change static state such as CoinageModSystem.StaticSelf's config and
 * the Harmony patches.
 */
using System.Reflection;
using Vintagestory.API.Server;
using Vintagestory.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Coinage.Tests;

public sealed class TestHost : IDisposable
{
    /// <summary>
    /// First throws if the assembly has no ModFolder metadata.
    /// </summary>
    public static readonly string ModFolder = typeof(TestHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;

    public string DataPath { get; } = Path.Combine(Path.GetTempPath(), "coinage-tests", Guid.NewGuid().ToString("N"));
    public GameHost Host { get; }
    /// <summary>
    /// Set by Stop so that Dispose does not stop the host a second time.
    /// </summary>
    bool _stopped;

    public TestHost(bool start = true, string modFolder = null, params string[] privileges)
    {
        Host = new GameHost(modFolder ?? ModFolder, DataPath);
        if (start)
        {
            Host.Start();
            // Privileges passed by the caller replace the default pair.
            Host.JoinPlayer("Tester", privileges.Length > 0 ? privileges : [Privilege.controlserver, Privilege.chat]);
        }
    }

    internal CoinageModSystem Server => Host.ServerApi.ModLoader.GetModSystem<CoinageModSystem>();
    internal CoinageModSystem Client => Host.ClientApi.ModLoader.GetModSystem<CoinageModSystem>();

    public void Stop()
    {
        _stopped = true;
        Host.Stop();
    }

    public void Dispose()
    {
        if (!_stopped)
        {
            Host.Stop();
        }
        if (Directory.Exists(DataPath))
        {
            Directory.Delete(DataPath, true);
        }
    }
}
