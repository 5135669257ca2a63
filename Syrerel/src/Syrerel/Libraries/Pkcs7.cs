/*
 * Describes a PKCS#7 SignedData structure as a tree of classes annotated for the BinaryNotes ASN.1
 * coder. The coder reads the attributes to encode each property as an OID, INTEGER, NULL, OCTET
 * STRING, time string, ANY bytes, a SEQUENCE or, where IsSet is true, a SET. Fixed object
 * identifiers and version numbers come from property initialisers. The signed content,
 * certificate, issuer name, serial, signing time, message digest, signature algorithm and
 * signature value are left null or unset for a caller to fill. Every element is declared
 * non-optional, so the whole tree has to be built before it is handed to an encoder.
 */
using Syrerel.Libraries;
using org.bn;
using org.bn.attributes;
using org.bn.types;

namespace Syrerel.Libraries
{
    /// <summary>
    /// Root content info: the signedData OID followed by the tagged MainNode that carries the
    /// signed-data body.
    /// </summary>
    [ASN1Sequence(Name = "PKCS7", IsSet = false)]
    class Pkcs7
    {
        /// <summary>
        /// 1.2.840.113549.1.7.2 is the PKCS#7 signedData content type.
        /// </summary>
        [ASN1ObjectIdentifier(Name = "")]
        [ASN1Element(Name = "SignedData", IsOptional = false,
            HasTag = false, HasDefaultValue = false)]
        public ObjectIdentifier SignedData { get; set; } = new ObjectIdentifier("1.2.840.113549.1.7.2");

        [ASN1Element(Name = "MainNode", IsOptional = false,
            HasTag = true, HasDefaultValue = false)]
        public Main MainNode { get; set; }

        /// <summary>
        /// MainNode carries the tag, and the single Seq inside it is the untagged signed-data body.
        /// </summary>
        [ASN1Sequence(Name = "Main", IsSet = false)]
        public class Main
        {
            [ASN1Element(Name = "node1", IsOptional = false,
               HasTag = false, HasDefaultValue = false)]
            public Seq Node1
            {
                get; set;
            }

            /// <summary>
            /// Signed-data body in PKCS#7 order: version, digest algorithms, content, certificates,
            /// signer infos.
            /// </summary>
            [ASN1Sequence(Name = "Seq", IsSet = false)]
            public class Seq
            {
                [ASN1Integer(Name = "Version")]
                public int Version { get; set; } = 1;

                [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public DigestSet Node1
                {
                    get; set;
                }

                [ASN1Element(Name = "Node2", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public DataSeq Node2
                {
                    get; set;
                }

                [ASN1Element(Name = "Node3", IsOptional = false,
                    HasTag = true, HasDefaultValue = false)]
                public CertChainTag Node3
                {
                    get; set;
                }

                [ASN1Element(Name = "Node4", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public SignerInfo Node4
                {
                    get; set;
                }

                /// <summary>
                /// Encoded as a SET holding one digest algorithm identifier.
                /// </summary>
                [ASN1Sequence(Name = "DigestSet", IsSet = true)]
                public class DigestSet
                {
                    [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                    public DigestSeq Node1
                    {
                        get; set;
                    }

                    /// <summary>
                    /// Algorithm identifier: the digest OID followed by an ASN.1 NULL parameter;
                    /// its default OID is the same one IssuerDigestSeq uses for the signer.
                    /// </summary>
                    [ASN1Sequence(Name = "DigestSeq", IsSet = false)]
                    public class DigestSeq
                    {
                        [ASN1ObjectIdentifier(Name = "")]
                        [ASN1Element(Name = "DigestOids", IsOptional = false,
                            HasTag = false, HasDefaultValue = false)]
                        public ObjectIdentifier DigestOids { get; set; } = new ObjectIdentifier("1.2.860.3.15.1.3.2.1.1");

                        [ASN1Null(Name = "")]
                        [ASN1Element(Name = "DigestNull", IsOptional = false,
                            HasTag = false, HasDefaultValue = false)]
                        public ASN1Null DigestNull { get; set; } = null;
                    }
                }

                /// <summary>
                /// Content part: the PKCS#7 data OID 1.2.840.113549.1.7.1 followed by the content
                /// itself.
                /// </summary>
                [ASN1Sequence(Name = "DataSeq", IsSet = false)]
                public class DataSeq
                {
                    [ASN1ObjectIdentifier(Name = "")]
                    [ASN1Element(Name = "DataOids", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public ObjectIdentifier DataOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.7.1");

                    /// <summary>
                    /// DataOctet is written as an ANY, so it has to hold already-encoded bytes
                    /// rather than bare content.
                    /// </summary>
                    [ASN1Any(Name = "")]
                    [ASN1Element(Name = "DataOctet", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public byte[] DataOctet { get; set; } = null;
                }

                /// <summary>
                /// Marked as tagged where Seq uses it; its one member takes the signer's
                /// certificate as already-encoded ANY bytes.
                /// </summary>
                [ASN1Sequence(Name = "CertChainTag", IsSet = false)]
                public class CertChainTag
                {
                    [ASN1Any(Name = "Certificate")]
                    public byte[] Certificate { get; set; } = null;
                }
            }
        }

        /// <summary>
        /// Signer-info part, declared as a SET. Its Seq follows the PKCS#7 signer-info order:
        /// version, issuer and serial, digest algorithm, authenticated attributes, signature
        /// algorithm, signature.
        /// </summary>
        [ASN1Sequence(Name = "SignerInfo", IsSet = true)]
        public class SignerInfo
        {
            [ASN1Element(Name = "Node1", IsOptional = false,
                HasTag = false, HasDefaultValue = false)]
            public Seq Node1
            {
                get; set;
            }

            [ASN1Sequence(Name = "Seq", IsSet = false)]
            public class Seq
            {
                [ASN1Integer(Name = "Version")]
                public int Version { get; set; } = 1;

                [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public IssuerSeq Node1
                {
                    get; set;
                }

                [ASN1Element(Name = "Node2", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public IssuerDigestSeq Node2
                {
                    get; set;
                }

                /// <summary>
                /// Holds the authenticated attributes (content type, signing time, message digest)
                /// and is marked as tagged.
                /// </summary>
                [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = true, HasDefaultValue = false)]
                public DigestTag Node3
                {
                    get; set;
                }

                [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public SignatureSeq Node4
                {
                    get; set;
                }

                /// <summary>
                /// Raw signature value, written as an OCTET STRING.
                /// </summary>
                [ASN1OctetString(Name = "")]
                [ASN1Element(Name = "Signature", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public byte[] Signature { get; set; } = null;
            }

            /// <summary>
            /// Issuer and serial: the issuer name, reduced here to a single common-name set, then
            /// the certificate serial as pre-encoded ANY bytes.
            /// </summary>
            [ASN1Sequence(Name = "IssuerSeq", IsSet = false)]
            public class IssuerSeq
            {
                [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public Seq Node1
                {
                    get; set;
                }

                [ASN1Sequence(Name = "Seq", IsSet = false)]
                public class Seq
                {
                    [ASN1Element(Name = "Node1", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public Attributes.CommonSet Node1
                    {
                        get; set;
                    }
                }

                [ASN1Any(Name = "")]
                [ASN1Element(Name = "Signature", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public byte[] CertSerial { get; set; } = null;
            }

            /// <summary>
            /// Digest algorithm identifier for the signer: by default the same OID as DigestSeq,
            /// with a NULL parameter.
            /// </summary>
            [ASN1Sequence(Name = "IssuerDigestSeq", IsSet = false)]
            public class IssuerDigestSeq
            {
                [ASN1ObjectIdentifier(Name = "")]
                [ASN1Element(Name = "IssuerDigestOids", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public ObjectIdentifier IssuerDigestOids { get; set; } = new ObjectIdentifier("1.2.860.3.15.1.3.2.1.1");

                [ASN1Null(Name = "")]
                [ASN1Element(Name = "IssuerDigestNull", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public ASN1Null IssuerDigestNull { get; set; } = null;
            }

            /// <summary>
            /// The three attributes sit in Node1, Node2 and Node3 in the order content type,
            /// signing time, message digest; each is a sequence of an attribute OID and a SET of
            /// values.
            /// </summary>
            [ASN1Sequence(Name = "DigestTag", IsSet = false)]
            public class DigestTag
            {
                [ASN1Element(Name = "Node1", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public ContentType Node1
                {
                    get; set;
                }

                [ASN1Element(Name = "Node2", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public SigningTime Node2
                {
                    get; set;
                }

                [ASN1Element(Name = "Node3", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public MessageDigest Node3
                {
                    get; set;
                }

                [ASN1Sequence(Name = "DigestTag", IsSet = false)]
                public class ContentType
                {
                    /// <summary>
                    /// 1.2.840.113549.1.9.3 is the PKCS#9 contentType attribute; its value set
                    /// names the data content type, the same OID DataSeq uses.
                    /// </summary>
                    [ASN1ObjectIdentifier(Name = "")]
                    [ASN1Element(Name = "ContentTypeOids", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public ObjectIdentifier ContentTypeOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.9.3");

                    [ASN1Element(Name = "Node1", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public Set Node1
                    {
                        get; set;
                    }

                    [ASN1Sequence(Name = "Set", IsSet = true)]
                    public class Set
                    {
                        [ASN1ObjectIdentifier(Name = "")]
                        [ASN1Element(Name = "DataOids", IsOptional = false,
                            HasTag = false, HasDefaultValue = false)]
                        public ObjectIdentifier DataOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.7.1");
                    }
                }

                [ASN1Sequence(Name = "SigningTime", IsSet = false)]
                public class SigningTime
                {
                    /// <summary>
                    /// 1.2.840.113549.1.9.5 is the PKCS#9 signingTime attribute.
                    /// </summary>
                    [ASN1ObjectIdentifier(Name = "")]
                    [ASN1Element(Name = "SigningTimeOids", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public ObjectIdentifier SigningTimeOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.9.5");

                    [ASN1Element(Name = "Node1", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public Set Node1
                    {
                        get; set;
                    }

                    [ASN1Sequence(Name = "Set", IsSet = true)]
                    public class Set
                    {
                        /// <summary>
                        /// StringType 23 is the ASN.1 universal tag for UTCTime, so Time must hold
                        /// text in that form, YYMMDDHHMMSSZ.
                        /// </summary>
                        [ASN1String(Name = "", StringType = 23)]
                        [ASN1Element(Name = "Time", IsOptional = false,
                            HasTag = false, HasDefaultValue = false)]
                        public string Time { get; set; }
                    }
                }

                [ASN1Sequence(Name = "MessageDigest", IsSet = false)]
                public class MessageDigest
                {
                    /// <summary>
                    /// 1.2.840.113549.1.9.4 is the PKCS#9 messageDigest attribute; its set carries
                    /// the digest of the signed content.
                    /// </summary>
                    [ASN1ObjectIdentifier(Name = "")]
                    [ASN1Element(Name = "MessageDigestOids", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public ObjectIdentifier MessageDigestOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.9.4");

                    [ASN1Element(Name = "Node1", IsOptional = false,
                        HasTag = false, HasDefaultValue = false)]
                    public Set Node1
                    {
                        get; set;
                    }

                    [ASN1Sequence(Name = "Set", IsSet = true)]
                    public class Set
                    {
                        /// <summary>
                        /// Written as an OCTET STRING and left null until a caller supplies the
                        /// digest bytes.
                        /// </summary>
                        [ASN1OctetString(Name = "")]
                        [ASN1Element(Name = "DigestOctet", IsOptional = false,
                            HasTag = false, HasDefaultValue = false)]
                        public byte[] DigestOctet { get; set; } = null;
                    }
                }
            }


            /// <summary>
            /// Signature algorithm for the signer; unlike the other OIDs here it has no default, so
            /// a caller must set SignatureOids.
            /// </summary>
            [ASN1Sequence(Name = "SignatureSeq", IsSet = false)]
            public class SignatureSeq
            {
                [ASN1ObjectIdentifier(Name = "")]
                [ASN1Element(Name = "SignatureOids", IsOptional = false,
                    HasTag = false, HasDefaultValue = false)]
                public ObjectIdentifier SignatureOids { get; set; }
            }
        }
    }
}
