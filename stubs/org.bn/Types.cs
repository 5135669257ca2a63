// A stand-in for the BinaryNotes value types (org.bn.types) and universal tag numbers
// (org.bn.coders), written from their callers in Syrerel.
using System;

namespace org.bn.types
{
    /// <summary>
    /// An object identifier in dotted form, such as "2.5.4.3".
    /// </summary>
    public class ObjectIdentifier
    {
        public ObjectIdentifier(String value)
        {
            Value = value;
        }

        internal String Value { get; }
    }

    /// <summary>
    /// Bit string bytes; the last TrailBitsCount bits of the last byte are unused.
    /// </summary>
    public class BitString
    {
        public BitString()
        {
        }

        public BitString(byte[] value, int trailBitsCount)
        {
            Value = value;
            TrailBitsCount = trailBitsCount;
        }

        public byte[] Value { get; set; }

        internal int TrailBitsCount { get; }
    }
}

namespace org.bn.coders
{
    public static class UniversalTags
    {
        public const int PrintableString = 19;
        public const int IA5String = 22;
    }
}
