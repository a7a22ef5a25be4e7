/*
 * Carries arrays of coin design ids and coin shape ids to request.
 */
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
class NetworkRequestCoinTypes
{
  [ProtoMember(1)]
  public long[] CoinDesignIds { get; set; }

  [ProtoMember(2)]
  public long[] CoinShapeIds { get; set; }
}
