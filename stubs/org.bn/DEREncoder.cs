// A stand-in for the BinaryNotes DER encoder (org.bn.coders.der), written from its callers in
// Syrerel.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using org.bn.attributes;
using org.bn.types;

namespace org.bn.coders.der
{
    /// <summary>
    /// Encodes a class marked ASN1Sequence as DER. Its content is every public property carrying
    /// an org.bn attribute, in declaration order; a null optional property is left out.
    /// </summary>
    public class DEREncoder : IEncoder
    {
        public void encode<T>(T obj, Stream stream)
        {
            byte[] der = EncodeSequence(obj);
            stream.Write(der, 0, der.Length);
        }

        private static byte[] EncodeSequence(Object obj)
        {
            Type type = obj.GetType();
            ASN1Sequence sequence = type.GetCustomAttribute<ASN1Sequence>();
            if (sequence == null)
            {
                throw new ArgumentException(type.FullName + " is not marked ASN1Sequence");
            }

            MemoryStream content = new MemoryStream();
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .OrderBy(p => p.MetadataToken);
            foreach (PropertyInfo property in properties)
            {
                if (!property.GetCustomAttributes().Any(a => a.GetType().Namespace == typeof(ASN1Element).Namespace))
                {
                    continue;
                }
                byte[] element = EncodeProperty(property, property.GetValue(obj));
                if (element != null)
                {
                    content.Write(element, 0, element.Length);
                }
            }
            return Tlv(sequence.IsSet ? (byte)0x31 : (byte)0x30, content.ToArray());
        }

        private static byte[] EncodeProperty(PropertyInfo property, Object value)
        {
            ASN1Element element = property.GetCustomAttribute<ASN1Element>();
            bool optional = element != null && element.IsOptional;
            bool isNull = property.IsDefined(typeof(ASN1Null));
            if (value == null && (optional || !isNull))
            {
                if (optional)
                {
                    return null;
                }
                throw new InvalidOperationException(
                    property.DeclaringType.FullName + "." + property.Name + " is required but null");
            }

            byte[] encoded = EncodeValue(property, value, isNull);
            if (element != null && element.HasTag)
            {
                // Implicit [0]: the element's own tag gives way to the context tag, keeping the
                // constructed bit.
                encoded = (byte[])encoded.Clone();
                // Tag number 0 is written whatever number the element declares; the library writes
                // the declared number.
                encoded[0] = (byte)(0x80 | (encoded[0] & 0x20));
            }
            return encoded;
        }

        private static byte[] EncodeValue(PropertyInfo property, Object value, bool isNull)
        {
            if (isNull)
            {
                return new byte[] { 0x05, 0x00 };
            }
            if (property.IsDefined(typeof(ASN1Any)))
            {
                return (byte[])value;
            }
            ASN1String stringType = property.GetCustomAttribute<ASN1String>();
            if (stringType != null)
            {
                return Tlv((byte)stringType.StringType, Encoding.UTF8.GetBytes((String)value));
            }

            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            if (property.IsDefined(typeof(ASN1Integer)))
            {
                writer.WriteInteger(Convert.ToInt64(value));
            }
            else if (property.IsDefined(typeof(ASN1Boolean)))
            {
                writer.WriteBoolean((bool)value);
            }
            else if (property.IsDefined(typeof(ASN1OctetString)))
            {
                writer.WriteOctetString((byte[])value);
            }
            else if (property.IsDefined(typeof(ASN1BitString)))
            {
                BitString bits = (BitString)value;
                writer.WriteBitString(bits.Value, bits.TrailBitsCount);
            }
            else if (property.IsDefined(typeof(ASN1ObjectIdentifier)))
            {
                writer.WriteObjectIdentifier(((ObjectIdentifier)value).Value);
            }
            else
            {
                return EncodeSequence(value);
            }
            return writer.Encode();
        }

        /// <summary>
        /// One-byte tag, DER length (short or long form), content.
        /// </summary>
        private static byte[] Tlv(byte tag, byte[] content)
        {
            MemoryStream output = new MemoryStream();
            output.WriteByte(tag);
            int length = content.Length;
            if (length < 0x80)
            {
                output.WriteByte((byte)length);
            }
            else
            {
                int count = 0;
                for (int rest = length; rest > 0; rest >>= 8)
                {
                    count++;
                }
                output.WriteByte((byte)(0x80 | count));
                for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
                {
                    output.WriteByte((byte)(length >> shift));
                }
            }
            output.Write(content, 0, content.Length);
            return output.ToArray();
        }
    }
}
