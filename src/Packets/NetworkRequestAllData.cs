/*
 * Names which kind of thing is being requested, as protobuf member 1.
 */
using Coinage.Classes.Enums;
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
class NetworkRequestAllData
{
  [ProtoMember(1)]
  public EnumRequestThing Thing { get; set; }
}
