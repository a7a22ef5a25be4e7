/*
 * Protobuf message that returns coin design and shape lookups as arrays of ids, found flags and
 * records; NullWrappedValue lets the record arrays carry null entries on the wire.
 */
using Coinage.Database.Entities;
using ProtoBuf;

namespace Coinage.Packets;

[ProtoContract]
internal class NetworkResponseCoinTypes
{
    [ProtoMember(1)]
    public long[]? CoinDesignIds { get; set; }

    [ProtoMember(2)]
    public bool[]? FoundDesigns { get; set; }

    [ProtoMember(3), NullWrappedValue]
    public CoinDesign[]? CoinDesigns { get; set; }

    [ProtoMember(4)]
    public long[]? CoinShapeIds { get; set; }

    [ProtoMember(5)]
    public bool[]? FoundShapes { get; set; }

    [ProtoMember(6), NullWrappedValue]
    public CoinShape[]? CoinShapes { get; set; }
}
