/*
 * Protobuf-serialisable pair of floats with component-wise subtraction; the database helpers store
 * it as two floats.
 */
using ProtoBuf;

namespace Coinage.Database;

[ProtoContract]
public struct FastVec2f
{
    [ProtoMember(1)]
    public float X;

    [ProtoMember(2)]
    public float Y;

    public FastVec2f(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static FastVec2f operator -(FastVec2f a, FastVec2f b) => new(a.X - b.X, a.Y - b.Y);
}
