/*
 * Pairs a requested thing kind with an array of ids, as protobuf members 1 and 2.
 */
using Coinage.Classes.Enums;
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
class NetworkResponseAllData
{
  [ProtoMember(1)]
  public EnumRequestThing Thing { get; set; }

  [ProtoMember(2)]
  public long[] ThingIds { get; set; }
}
