/*
 * Carries an optional coin design and coin shape as protobuf members 1 and 2.
 */
using Coinage.Database.Entities;
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
class NetworkCreateCoinType
{
  [ProtoMember(1)]
  public CoinDesign? CoinDesign { get; set; }

  [ProtoMember(2)]
  public CoinShape? CoinShape { get; set; }
}
