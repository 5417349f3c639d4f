// Stands in for ClickHouse.Ado's wide integer values (Impl.Compress.Int128, UInt128, Int256,
// UInt256), which no registry here serves: each holds its number as a BigInteger.
using System.Numerics;

namespace ClickHouse.Ado.Impl.Compress
{
    public struct Int128
    {
        public Int128(BigInteger value) { Value = value; }
        public BigInteger Value { get; }
        public override string ToString() => Value.ToString();
    }

    public struct UInt128
    {
        public UInt128(BigInteger value) { Value = value; }
        public BigInteger Value { get; }
        public override string ToString() => Value.ToString();
    }

    public struct Int256
    {
        public Int256(BigInteger value) { Value = value; }
        public BigInteger Value { get; }
        public override string ToString() => Value.ToString();
    }

    public struct UInt256
    {
        public UInt256(BigInteger value) { Value = value; }
        public BigInteger Value { get; }
        public override string ToString() => Value.ToString();
    }
}
