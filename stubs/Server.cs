// Stand-in for Vintage Story (the game can't be had here): server API, server players, privileges.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

/// <summary>
/// Server-side privilege codes, events, players and API, whose constructor wires its world, events
/// and network back to itself.
/// </summary>
public static class Privilege
{
    public const string controlserver = "controlserver";
    public const string chat = "chat";
    public const string build = "build";
    public const string useblock = "useblock";
}

public delegate void PlayerDelegate(IServerPlayer byPlayer);

public class IServerEventAPI : IEventAPI
{
    public event PlayerDelegate PlayerNowPlaying;

    public void TriggerPlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
}

public class IServerPlayer : IPlayer
{
    public bool Online = true;
    public readonly List<string> IngameErrors = [];
}

public class ICoreServerAPI : ICoreAPI
{
    public ICoreServerAPI()
    {
        Side = EnumAppSide.Server;
        base.Event = new IServerEventAPI();
        base.World = new IWorldAccessor { Api = this };
        base.Network = new IServerNetworkAPI { Api = this };
    }

    public new IServerEventAPI Event => (IServerEventAPI)base.Event;
    public new IServerNetworkAPI Network => (IServerNetworkAPI)base.Network;

    public void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams) => plr.IngameErrors.Add(errorCode + ": " + text);
}
