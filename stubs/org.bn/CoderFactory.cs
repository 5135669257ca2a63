// A stand-in for the BinaryNotes coder factory (org.bn), written from its callers in Syrerel.
using System;
using System.IO;
using org.bn.coders.der;

namespace org.bn
{
    /// <summary>
    /// Writes an object whose class carries org.bn attributes to a stream.
    /// </summary>
    public interface IEncoder
    {
        void encode<T>(T obj, Stream stream);
    }

    /// <summary>
    /// Hands out encoders by the name of their encoding rules. Only "DER" is known.
    /// </summary>
    public class CoderFactory
    {
        private static readonly CoderFactory instance = new CoderFactory();

        public static CoderFactory getInstance()
        {
            return instance;
        }

        public IEncoder newEncoder(String encodingSchema)
        {
            if (encodingSchema == "DER")
            {
                return new DEREncoder();
            }
            throw new NotSupportedException("Only DER encoding is available, not " + encodingSchema);
        }
    }
}
