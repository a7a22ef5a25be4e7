/*
 * Small enums shared across the mod. The preview position and request kind carry ProtoBuf
 * attributes for network messages, and the preview position also serializes as a string under both
 * System.Text.Json and Newtonsoft.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json.Converters;
using ProtoBuf;

namespace Coinage.Classes.Enums;

public enum EnumCoinSize
{
    Small,
    Medium,
    Large
}

[JsonConverter(typeof(JsonStringEnumConverter))]
[Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
[ProtoContract]
enum EnumDesignPreviewPosition
{
    [ProtoEnum]
    TopRight,
    [ProtoEnum]
    Center,
}

[ProtoContract]
enum EnumRequestThing
{
    [ProtoEnum]
    Design,
    [ProtoEnum]
    Shape
}

enum EnumCoinpressSection
{
    Screw,
    Stamp,
    Planchets,
    Base,
}
