/*
 * Protobuf contract for a stored coin design: its id, name, creator and voxel map as ushorts.
 */
using ProtoBuf;

namespace Coinage.Database.Entities;

[ProtoContract]
public class CoinDesign
{
    [ProtoMember(1)]
    public long Id { get; set; }

    [ProtoMember(2)]
    public string Name { get; set; }

    [ProtoMember(3)]
    public string CreatedBy { get; set; }

    [ProtoMember(4)]
    public ushort[] VoxelMap { get; set; }
}
