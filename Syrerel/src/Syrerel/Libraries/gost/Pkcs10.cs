/*
 * Describes a PKCS#10 certification request as a tree of classes whose org.bn attributes let an
 * ASN.1 coder, such as the DER coder imported here, map each class to a SEQUENCE or SET and each
 * property to one element. Callers build the tree from the root Pkcs10 downward, filling the
 * request info, the signature algorithm and the signature bits. Algorithm OIDs, the
 * extension-request wrapper and two prebuilt extension values come from property initializers, so
 * a new instance already carries them. Parts without an initializer, such as the key bits,
 * signature bits and attributes node, stay null until the caller assigns them. The classes hold no
 * shared state and no methods.
 */
using org.bn;
using org.bn.attributes;
using org.bn.coders.der;
using org.bn.coders;
using org.bn.types;
using System;

namespace Syrerel.Libraries.gost
{
    /// <summary>
    /// This is a PKCS#10 certification request: request info, signature algorithm and signature
    /// bits, in that field order.
    /// </summary>
    [ASN1Sequence(Name = "PKCS10")]
    class Pkcs10
    {
        /// <summary>
        /// Under PKCS#10 the signature in SignatureBits is computed over the encoding of this node,
        /// so every field below it must be set before signing.
        /// </summary>
        [ASN1Element(Name = "Node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public CertificationRequestInfo Node1
        {
            get;
            set;
        }

        /// <summary>
        /// The algorithm sequence holds only an OID with no parameters field, and SignatureOids has
        /// no default, so the caller must supply it.
        /// </summary>
        [ASN1Element(Name = "Node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public SignatureAlgSeq Node2 { get; set; }

        [ASN1BitString(Name = "")]
        [ASN1Element(Name = "SignatureBits", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public BitString SignatureBits { get; set; }

        [ASN1Sequence(Name = "CertificationRequestInfo")]
        public class CertificationRequestInfo
        {
            /// <summary>
            /// Zero encodes as INTEGER 0, the only version PKCS#10 defines.
            /// </summary>
            [ASN1Integer(Name = "")]
            [ASN1Element(Name = "Version", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public int Version { get; set; } = 0x00;

            [ASN1Element(Name = "AttributeNode", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public Attributes AttributeNode { get; set; }

            /// <summary>
            /// The key info is an algorithm sequence followed by the key bits, in that order.
            /// </summary>
            [ASN1Element(Name = "PublicKeyNode", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public PublicKey PublicKeyNode { get; set; }

            /// <summary>
            /// HasTag is true, but no tag number is given here. The encoding depends on the library
            /// default for Tag.
            /// </summary>
            [ASN1Element(Name = "ExtensionNode", IsOptional = false, HasTag = true, HasDefaultValue = false)]
            public Extension ExtensionNode { get; set; }
        }

        [ASN1Sequence(Name = "SignatureAlgSeq")]
        public class SignatureAlgSeq
        {
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "SignatureOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier SignatureOids { get; set; }
        }

        [ASN1Sequence(Name = "PublicKey")]
        public class PublicKey
        {
            [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public Alg Node1 { get; set; }

            /// <summary>
            /// There is no default here, so the caller supplies the public key as a BIT STRING.
            /// </summary>
            [ASN1BitString(Name = "")]
            [ASN1Element(Name = "PublicKeyBits", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public BitString PublicKeyBits { get; set; }

            [ASN1Sequence(Name = "PublicKeyAlg")]
            public class Alg
            {
                /// <summary>
                /// The nested Seq below adds a second OID as this algorithm's parameters, giving
                /// the shape SEQUENCE { OID, SEQUENCE { OID } }.
                /// </summary>
                [ASN1ObjectIdentifier(Name = "")]
                [ASN1Element(Name = "PublicKeyOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public ObjectIdentifier PublicKeyOids { get; set; } = new ObjectIdentifier("1.2.643.2.2.19");
                /// <summary>
                /// There is no initializer, so a Seq must be created and assigned even when only
                /// its default OID is wanted.
                /// </summary>
                [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public Seq Node1 { get; set; }

                [ASN1Sequence(Name = "PublicKeyAlgSeq")]
                public class Seq
                {
                    [ASN1ObjectIdentifier(Name = "")]
                    [ASN1Element(Name = "PublicKeyOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                    public ObjectIdentifier PublicKeyOids { get; set; } = new ObjectIdentifier("1.2.643.2.2.35.3");
                }
            }
        }

        [ASN1Sequence(Name = "Extension")]
        public class Extension
        {
            /// <summary>
            /// The attribute is a pair: a type OID followed by a SET that holds the value.
            /// </summary>
            [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public Seq Node1 { get; set; }


            [ASN1Sequence(Name = "Seq")]
            public class Seq
            {
                /// <summary>
                /// This default is the PKCS#9 extension-request attribute type, and the Set below
                /// carries its value.
                /// </summary>
                [ASN1ObjectIdentifier(Name = "")]
                [ASN1Element(Name = "ExtensionOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public ObjectIdentifier ExtensionOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.9.14");
                [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public Set Node1 { get; set; }
            }

            /// <summary>
            /// This is encoded as SET OF (IsSet), unlike its neighbours, so the attribute value is
            /// wrapped the way PKCS#9 expects.
            /// </summary>
            [ASN1Sequence(Name = "Set", IsSet = true)]
            public class Set
            {
                /// <summary>
                /// The set holds a single Seq2, which is the list of extensions carried by the
                /// request.
                /// </summary>
                [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public Seq2 Node1 { get; set; }

                [ASN1Sequence(Name = "Seq2")]
                public class Seq2
                {
                    /// <summary>
                    /// KeyUsage is encoded before ExtKeyUsage because of the declaration order
                    /// stated for these sequences.
                    /// </summary>
                    [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                    public KeyUsage Node1 { get; set; }
                    [ASN1Element(Name = "node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                    public ExtKeyUsage Node2 { get; set; }

                    [ASN1Sequence(Name = "KeyUsage")]
                    public class KeyUsage
                    {
                        /// <summary>
                        /// This is the key usage extension, marked critical by BoolNode. OctetNode
                        /// is a prebuilt DER BIT STRING with 4 unused bits and the value 0xF0.
                        /// </summary>
                        [ASN1ObjectIdentifier(Name = "")]
                        [ASN1Element(Name = "KeyUsageOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public ObjectIdentifier KeyUsageOids { get; set; } = new ObjectIdentifier("2.5.29.15");

                        /// <summary>
                        /// True marks the extension critical, and the ExtKeyUsage entry below sets
                        /// the same flag.
                        /// </summary>
                        [ASN1Boolean()]
                        [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public bool BoolNode { get; set; } = true;

                        /// <summary>
                        /// The bytes are tag 0x03, length 0x02, the unused-bit count 0x04 and the
                        /// value 0xF0. 0xF0 is 11110000, and dropping the 4 unused bits leaves
                        /// 1111. Changing the value means recomputing the unused-bit count as well
                        /// as the length.
                        /// </summary>
                        [ASN1OctetString(Name = "")]
                        [ASN1Element(Name = "Node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public byte[] OctetNode { get; set; } = new byte[] { 0x03, 0x02, 0x04, 0xF0 };
                    }

                    [ASN1Sequence(Name = "ExtKeyUsage")]
                    public class ExtKeyUsage
                    {
                        /// <summary>
                        /// This is the extended key usage extension. OctetNode is a prebuilt DER
                        /// SEQUENCE holding one 8-byte OID, so changing the OID means rewriting
                        /// both length bytes.
                        /// </summary>
                        [ASN1ObjectIdentifier(Name = "")]
                        [ASN1Element(Name = "ExtKeyUsageOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public ObjectIdentifier ExtKeyUsageOids { get; set; } = new ObjectIdentifier("2.5.29.37");

                        [ASN1Boolean()]
                        [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public bool BoolNode { get; set; } = true;

                        /// <summary>
                        /// 0x30 opens a SEQUENCE of length 0x0A = 10 bytes, which covers the 0x06
                        /// tag, the 0x08 length and the 8 OID bytes (1 + 1 + 8).
                        /// </summary>
                        [ASN1OctetString(Name = "")]
                        [ASN1Element(Name = "Node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public byte[] OctetNode { get; set; } = new byte[] { 0x30, 0x0A, 0x06, 0x08, 0x2B, 0x06, 0x01, 0x05, 0x05, 0x07, 0x03, 0x04 };
                    }
                }
            }
        }
    }
}
