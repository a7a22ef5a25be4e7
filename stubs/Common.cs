// Stand-in for Vintage Story (the game can't be had here): core API, mod systems, asset locations, logging, events.
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public enum EnumAppSide
{
    Server = 1,
    Client = 2,
    Universal = 3
}

public enum EnumMouseButton
{
    Left,
    Middle,
    Right,
    Button4,
    Button5,
    None = 255
}

public enum EnumHandHandling
{
    NotHandled,
    Handled,
    PreventDefault,
    PreventDefaultAction,
    PreventDefaultAnimation
}

public enum EnumHandling
{
    PassThrough,
    Handled,
    PreventDefault,
    PreventSubsequent
}

public enum EnumItemClass
{
    Block,
    Item
}

public enum EnumGameMode
{
    Guest,
    Survival,
    Creative,
    Spectator
}

public enum EnumHandInteract
{
    None,
    HeldItemAttack,
    HeldItemInteract,
    BlockInteract
}

public enum EnumItemUseCancelReason
{
    ReleasedMouse,
    MovedAway,
    Death
}

public class AssetLocation
{
    public string Domain { get; }
    public string Path { get; }

    public AssetLocation(string location)
    {
        int i = location.IndexOf(':');
        Domain = i < 0 ? "game" : location[..i];
        Path = i < 0 ? location : location[(i + 1)..];
    }

    public AssetLocation(string domain, string path)
    {
        Domain = domain;
        Path = path;
    }

    public string FirstCodePart() => Path.Split('-')[0];
    public string EndVariant() => Path.Split('-')[^1];

    public static implicit operator AssetLocation(string location) => location is null ? null : new AssetLocation(location);

    public override string ToString() => Domain + ":" + Path;
    public override bool Equals(object obj) => obj is AssetLocation o && o.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}

public class ILogger
{
    public readonly List<string> Lines = [];
    public string Prefix = "";
    public event Action<string> EntryAdded;

    void Log(string level, string format, object[] args)
    {
        // Entries are kept in memory and passed to EntryAdded instead of being written to a log
        // file as in the game.
        string line = $"[{level}] {Prefix}{(args.Length == 0 ? format : string.Format(format, args))}";
        Lines.Add(line);
        EntryAdded?.Invoke(line);
    }

    public void Notification(string format, params object[] args) => Log("Notification", format, args);
    public void Error(string format, params object[] args) => Log("Error", format, args);
    public void Error(Exception e) => Log("Error", "{0}", [e]);
    public void Fatal(string format, params object[] args) => Log("Fatal", format, args);
    public void Audit(string format, params object[] args) => Log("Audit", format, args);
}

public class ModInfo
{
    public string Type;
    [JsonProperty("modid")] public string ModID;
    public string Name;
    public List<string> Authors = [];
    public string Version;
    public string Description;
}

public class Mod
{
    public ModInfo Info;
    public ILogger Logger;
    public string SourcePath;
}

public abstract class ModSystem
{
    public Mod Mod { get; set; }

    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual double ExecuteOrder() => 0.1;
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void StartClientSide(ICoreClientAPI api) { }
    public virtual void Dispose() { }
}

public class IModLoader
{
    public readonly List<ModSystem> Systems = [];

    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
        Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
}

public class ICoreAPI
{
    public EnumAppSide Side { get; init; }
    public IModLoader ModLoader { get; } = new();
    public IEventAPI Event { get; protected init; }
    public IWorldAccessor World { get; protected init; }
    public ILogger Logger { get; } = new();
    public INetworkAPI Network { get; protected init; }
    public IChatCommandApi ChatCommands { get; } = new();
    public string ConfigPath = GamePaths.ModConfig;
    public string AssetsRoot;

    public readonly Dictionary<string, Type> BlockClasses = [];
    public readonly Dictionary<string, Type> BlockEntityClasses = [];
    public readonly Dictionary<string, Type> ItemClasses = [];
    public readonly Dictionary<string, Type> BlockBehaviorClasses = [];
    public readonly Dictionary<string, Type> BlockEntityBehaviorClasses = [];

    public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockEntityType) => BlockEntityClasses[className] = blockEntityType;
    public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
    public void RegisterBlockBehaviorClass(string className, Type behaviorType) => BlockBehaviorClasses[className] = behaviorType;
    public void RegisterBlockEntityBehaviorClass(string className, Type behaviorType) => BlockEntityBehaviorClasses[className] = behaviorType;

    public T LoadModConfig<T>(string filename)
    {
        string path = Path.Combine(ConfigPath, filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        Directory.CreateDirectory(ConfigPath);
        File.WriteAllText(Path.Combine(ConfigPath, filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }
}

public class IEventAPI
{
    class Timer
    {
        public long Id;
        public Action<float> Handler;
        public long DueMs;
        public int IntervalMs;
    }

    readonly List<Timer> _timers = [];
    readonly List<Action> _mainThreadTasks = [];
    long _nextId = 1;

    public long ElapsedMilliseconds { get; private set; }

    public long RegisterCallback(Action<float> onDelayed, int millisecondDelay)
    {
        var timer = new Timer { Id = _nextId++, Handler = onDelayed, DueMs = ElapsedMilliseconds + millisecondDelay };
        _timers.Add(timer);
        return timer.Id;
    }

    public void UnregisterCallback(long listenerId) => _timers.RemoveAll(t => t.Id == listenerId);

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        var timer = new Timer { Id = _nextId++, Handler = onGameTick, DueMs = ElapsedMilliseconds + millisecondInterval + initialDelayOffsetMs, IntervalMs = millisecondInterval };
        _timers.Add(timer);
        return timer.Id;
    }

    public void UnregisterGameTickListener(long listenerId) => UnregisterCallback(listenerId);

    public void EnqueueMainThreadTask(Action action, string code)
    {
        lock (_mainThreadTasks)
        {
            _mainThreadTasks.Add(action);
        }
    }

    /// <summary>
    /// Timers fire only when this is called, not in real time. A due timer runs once per call even
    /// if several intervals passed, and a repeating listener gets its nominal interval in seconds
    /// as dt rather than the time actually elapsed, unlike the game loop.
    /// </summary>
    public void Advance(int milliseconds)
    {
        ElapsedMilliseconds += milliseconds;
        foreach (var timer in _timers.Where(t => t.DueMs <= ElapsedMilliseconds).OrderBy(t => t.DueMs).ToList())
        {
            if (!_timers.Contains(timer))
            {
                continue;
            }
            if (timer.IntervalMs > 0)
            {
                timer.DueMs = ElapsedMilliseconds + timer.IntervalMs;
            }
            else
            {
                _timers.Remove(timer);
            }
            timer.Handler(timer.IntervalMs > 0 ? timer.IntervalMs / 1000f : milliseconds / 1000f);
        }
    }

    /// <summary>
    /// Main-thread tasks run only when this is called. Tasks enqueued by a running task are picked
    /// up in the next round of the loop before it returns.
    /// </summary>
    public void RunMainThreadTasks()
    {
        while (true)
        {
            Action[] tasks;
            lock (_mainThreadTasks)
            {
                tasks = [.. _mainThreadTasks];
                _mainThreadTasks.Clear();
            }
            if (tasks.Length == 0)
            {
                return;
            }
            foreach (var task in tasks)
            {
                task();
            }
        }
    }
}

public static class TyronThreadPool
{
    static readonly List<Action> _queue = [];

    /// <summary>
    /// Callbacks are only queued here and run on the caller's thread in RunQueued, unlike the game,
    /// which runs them on a pool thread.
    /// </summary>
    public static void QueueTask(Action callback, string caller = null)
    {
        lock (_queue)
        {
            _queue.Add(callback);
        }
    }

    public static void RunQueued()
    {
        Action[] tasks;
        lock (_queue)
        {
            tasks = [.. _queue];
            _queue.Clear();
        }
        foreach (var task in tasks)
        {
            task();
        }
    }
}
