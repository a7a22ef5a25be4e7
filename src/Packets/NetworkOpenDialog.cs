/*
 * Server-to-client packet sent by the coin admin command; AdminDialog defaults to 1.
 */
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
class NetworkOpenDialog
{
  [ProtoMember(1)]
  public int AdminDialog { get; set; } = 1;
}
