/*
 * Protobuf message that sends a Config object as field 1.
 */
using Coinage.Classes;
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
internal class NetworkResponseConfig
{
    [ProtoMember(1)]
    public Config Config { get; set; }
}
