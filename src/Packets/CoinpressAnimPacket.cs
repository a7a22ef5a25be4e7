/*
 * Carries coinpress animation state; protobuf-net serializes every public field.
 */
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
class CoinpressAnimPacket
{
  public bool AnimationActive;
  public float AnimationSpeed;
}
