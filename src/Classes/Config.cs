/*
 * Mod settings carried as a protobuf contract with members 1 to 7; the numeric settings state
 * their default both as an initializer and as DefaultValue.
 */
using System.ComponentModel;
using Coinage.Classes.Enums;
using ProtoBuf;

namespace Coinage.Classes;

[ProtoContract]
internal class Config
{
    [ProtoMember(1)]
    public string CreateCoinPrivilege { get; set; } = "";

    [ProtoMember(2)]
    public string CreateCoinCharacterClass { get; set; } = "";

    [ProtoMember(3)]
    public string CreateCoinTrait { get; set; } = "";

    [ProtoMember(4)]
    public bool RequireCreateCoinPermissionToCraftCoinageItems { get; set; }

    /// <summary>
    /// Protobuf-net skips writing a value equal to DefaultValue, and the initializer supplies it
    /// again on read, so the two must stay equal.
    /// </summary>
    [ProtoMember(5), DefaultValue(2)]
    public int RequiredHammerToolTier { get; set; } = 2;

    [ProtoMember(6), DefaultValue(500)]
    public int HammerCooldownMilliseconds { get; set; } = 500;

    [ProtoMember(7)]
    public EnumDesignPreviewPosition DesignPreviewPosition { get; set; } = EnumDesignPreviewPosition.TopRight;
}
