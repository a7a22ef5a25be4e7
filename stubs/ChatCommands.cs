// Stand-in for Vintage Story (the game can't be had here): the chat command builder, privilege checks, argument parsers and running a typed line.
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public enum EnumCommandStatus
{
    NoSuchCommand,
    Success,
    Error,
    UnknownError
}

public class TextCommandResult
{
    public EnumCommandStatus Status;
    public string StatusMessage;

    public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
    public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
}

public class Caller
{
    public IPlayer Player;
}

public class TextCommandCallingArgs
{
    public Caller Caller;
    public List<ICommandArgumentParser> Parsers = [];
    public object this[int index] => Parsers[index].GetValue();
}

public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

public abstract class ICommandArgumentParser
{
    public string ArgName { get; }
    public bool IsMandatoryArg { get; }

    protected ICommandArgumentParser(string argName, bool isMandatoryArg)
    {
        ArgName = argName;
        IsMandatoryArg = isMandatoryArg;
    }

    public abstract object GetValue();
    public abstract string TryProcess(string arg);
}

public class IntArgParser : ICommandArgumentParser
{
    readonly int _min, _max, _defaultValue;
    int _value;

    public IntArgParser(string argName, int min, int max, int defaultValue, bool isMandatoryArg) : base(argName, isMandatoryArg)
    {
        _min = min;
        _max = max;
        _defaultValue = defaultValue;
    }

    public override object GetValue() => _value;

    public override string TryProcess(string arg)
    {
        _value = _defaultValue;
        if (arg == null)
        {
            return IsMandatoryArg ? $"Missing argument {ArgName}" : null;
        }
        if (!int.TryParse(arg, out _value))
        {
            return $"Not a number: {arg}";
        }
        return _value < _min || _value > _max ? $"{ArgName} must be between {_min} and {_max}" : null;
    }
}

public class IChatCommand
{
    public readonly string Name;
    public readonly IChatCommand Parent;
    public readonly Dictionary<string, IChatCommand> Subcommands = [];
    public string Description;
    public string Privilege;
    public bool PlayerRequired;
    public ICommandArgumentParser[] Parsers = [];
    public OnCommandDelegate Handler;

    public IChatCommand(string name, IChatCommand parent)
    {
        Name = name;
        Parent = parent;
    }

    public IChatCommand RequiresPlayer()
    {
        PlayerRequired = true;
        return this;
    }

    public IChatCommand RequiresPrivilege(string privilege)
    {
        Privilege = privilege;
        return this;
    }

    public IChatCommand WithDescription(string description)
    {
        Description = description;
        return this;
    }

    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers)
    {
        Parsers = parsers;
        return this;
    }

    public IChatCommand HandleWith(OnCommandDelegate handler)
    {
        Handler = handler;
        return this;
    }

    public IChatCommand BeginSubCommand(string name) => Subcommands[name] = new IChatCommand(name, this) { PlayerRequired = PlayerRequired };

    public IChatCommand EndSubCommand() => Parent;
}

public class IChatCommandApi
{
    readonly Dictionary<string, IChatCommand> _commands = [];

    public IChatCommand Create(string commandName) => _commands[commandName] = new IChatCommand(commandName, null);

    public TextCommandResult Execute(string line, IServerPlayer player)
    {
        var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !_commands.TryGetValue(words[0], out var command))
        {
            return new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No such command" };
        }
        int i = 1;
        while (true)
        {
            if (command.Privilege != null && player?.HasPrivilege(command.Privilege) != true)
            {
                return TextCommandResult.Error("Sorry, you don't have the privilege to use this command");
            }
            if (i >= words.Length || !command.Subcommands.TryGetValue(words[i], out var sub))
            {
                break;
            }
            command = sub;
            i++;
        }
        if (command.Handler == null)
        {
            return TextCommandResult.Error("Choose a subcommand: " + string.Join(", ", command.Subcommands.Keys));
        }
        if (command.PlayerRequired && player == null)
        {
            return TextCommandResult.Error("Can only be called by a player");
        }
        foreach (var parser in command.Parsers)
        {
            string error = parser.TryProcess(i < words.Length ? words[i++] : null);
            if (error != null)
            {
                return TextCommandResult.Error(error);
            }
        }
        return command.Handler(new TextCommandCallingArgs { Caller = new Caller { Player = player }, Parsers = [.. command.Parsers] });
    }
}
