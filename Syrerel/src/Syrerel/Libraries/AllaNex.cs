/*
 * Describes a certification request as a tree of annotated classes that the org.bn ASN.1 library
 * encodes by reflection. Pkcs10 holds a request body, a signature algorithm block and signature
 * bits. The body nests a subject name built from Attributes, a public key block and an extension
 * request. Each subject attribute is a one-element set around a two-field sequence: an OID preset
 * by a property initializer, then a string passed to the constructor. Property declaration order
 * is the encoded field order, so callers build the tree bottom-up and may leave optional nodes
 * null.
 */
using System;
using org.bn.attributes;
using org.bn.coders;
using org.bn.types;


namespace Syrerel.Libraries
{
#pragma warning disable CS1591
    /* ReSharper disable MemberCanBePrivate.Local */
    /* ReSharper disable MemberCanBePrivate.Global */
    /* ReSharper disable UnusedMember.Global */
    [ASN1Sequence(Name = "Attributes", IsSet = false)]
    class Attributes
    {
        /// <summary>
        /// First of eleven Node properties, emitted in declaration order; eight are mandatory and
        /// three (Node2, Node10, Node11) are optional, so a mandatory one left null cannot be
        /// skipped.
        /// </summary>
        [ASN1Element(Name = "Node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public CommonSet Node1 { get; set; }

        /// <summary>
        /// Optional at every level: this property, the inner SurnameSet element, and both SurName
        /// fields are all marked optional, so a surname may be left out entirely.
        /// </summary>
        [ASN1Element(Name = "Node2", IsOptional = true, HasTag = false, HasDefaultValue = false)]
        public SurnameSet Node2 { get; set; }

        /// <summary>
        /// The position in this list, not the OID, decides where the street entry lands in the
        /// name, here right after the common name and surname.
        /// </summary>
        [ASN1Element(Name = "Node3", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public StreetSet Node3 { get; set; }

        /// <summary>
        /// Locality precedes state and country. Reordering these properties reorders the encoded
        /// name and so changes any bytes signed over it.
        /// </summary>
        [ASN1Element(Name = "Node4", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public LocalitySet Node4 { get; set; }

        [ASN1Element(Name = "Node5", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public StateSet Node5 { get; set; }

        [ASN1Element(Name = "Node6", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public CountrySet Node6 { get; set; }

        /// <summary>
        /// The only entry whose value is encoded as IA5String rather than PrintableString; see
        /// EmailName.
        /// </summary>
        [ASN1Element(Name = "Node7", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public EmailSet Node7 { get; set; }

        [ASN1Element(Name = "Node8", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public OrganisationSet Node8 { get; set; }

        [ASN1Element(Name = "Node9", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public OrganisationUnitSet Node9 { get; set; }

        /// <summary>
        /// Optional; a null value drops this set from the name, and the set's own inner element is
        /// optional as well.
        /// </summary>
        [ASN1Element(Name = "Node10", IsOptional = true, HasTag = false, HasDefaultValue = false)]
        public uzINNSet Node10 { get; set; }

        [ASN1Element(Name = "Node11", IsOptional = true, HasTag = false, HasDefaultValue = false)]
        public uzPINFLSet Node11 { get; set; }

        /// <summary>
        /// Every *Set class here is flagged IsSet = true with a single member, so each attribute
        /// becomes its own one-element set. Adding a second property would put two attributes into
        /// the same set.
        /// </summary>
        [ASN1Sequence(Name = "CountrySet", IsSet = true)]
        public class CountrySet
        {
            /// <summary>
            /// The set has no other content, so this must be non-null whenever CountrySet is used.
            /// </summary>
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public CountryName Node1 { get; set; }
        }

        /// <summary>
        /// A two-field sequence, OID first and value second, in declared order.
        /// </summary>
        [ASN1Sequence(Name = "CountryName", IsSet = false)]
        public class CountryName
        {
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "CountryOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            
            public ObjectIdentifier CountryOid { get; set; } = new ObjectIdentifier("2.5.4.6");

            /// <summary>
            /// The only constructor takes the value, so there is no parameterless constructor; the
            /// OID initializer runs before this body.
            /// </summary>
            public CountryName(string countryString)
            {
                // Stored as given with no check. PrintableString admits only letters, digits,
                // space and a few punctuation marks, and nothing here filters other characters.
                CountryString = countryString;
            }

            /// <summary>
            /// Encoded with the PrintableString universal tag, as are all values in this file
            /// except the email.
            /// </summary>
            [ASN1String(Name = "CountryString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "CountryStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string CountryString { get; set; }
        }

        [ASN1Sequence(Name = "StateSet", IsSet = true)]
        public class StateSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public StateName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "StateName", IsSet = false)]
        public class StateName
        {
            /// <summary>
            /// Preset to 2.5.4.8. Replacing it changes which attribute the entry claims to be,
            /// while the string stays the same.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "StateOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier StateOid { get; set; } = new ObjectIdentifier("2.5.4.8");

            public StateName(string stateString)
            {
                // Stored unchanged; null is not rejected here.
                StateString = stateString;
            }

            [ASN1String(Name = "StateString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "StateStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string StateString { get; set; }
        }

        [ASN1Sequence(Name = "LocalitySet", IsSet = true)]
        public class LocalitySet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public LocalityName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "LocalityName", IsSet = false)]
        public class LocalityName
        {
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "LocalityOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier LocalityOid { get; set; } = new ObjectIdentifier("2.5.4.7");

            public LocalityName(string localityString)
            {
                LocalityString = localityString;
            }

            [ASN1String(Name = "LocalityString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "LocalityStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string LocalityString { get; set; }
        }

        [ASN1Sequence(Name = "OrganisationSet", IsSet = true)]
        public class OrganisationSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public OrganisationName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "OrganisationName", IsSet = false)]
        public class OrganisationName
        {
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "OrganisationOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier OrganisationOid { get; set; } = new ObjectIdentifier("2.5.4.10");

            public OrganisationName(string organisationString)
            {
                OrganisationString = organisationString;
            }

            /// <summary>
            /// PrintableString, so a name with characters outside that set needs another string
            /// type here.
            /// </summary>
            [ASN1String(Name = "OrganisationString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "OrganisationStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string OrganisationString { get; set; }
        }

        [ASN1Sequence(Name = "OrganisationUnitSet", IsSet = true)]
        public class OrganisationUnitSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public OrganisationUnitName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "OrganisationUnitName", IsSet = false)]
        public class OrganisationUnitName
        {
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "OrganisationUnitOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier OrganisationUnitOid { get; set; } = new ObjectIdentifier("2.5.4.11");

            public OrganisationUnitName(string organisationUnitString)
            {
                OrganisationUnitString = organisationUnitString;
            }

            [ASN1String(Name = "OrganisationUnitString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "OrganisationUnitStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string OrganisationUnitString { get; set; }
        }

        /// <summary>
        /// First set in the encoded subject name, because Attributes declares its CommonSet
        /// property first.
        /// </summary>
        [ASN1Sequence(Name = "CommonSet", IsSet = true)]
        public class CommonSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public CommonName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "CommonName", IsSet = false)]
        public class CommonName
        {
            /// <summary>
            /// Preset to 2.5.4.3.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "CommonOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier CommonOid { get; set; } = new ObjectIdentifier("2.5.4.3");

            public CommonName(string commonString)
            {
                CommonString = commonString;
            }

            [ASN1String(Name = "CommonString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "CommonStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string CommonString { get; set; }
        }

        [ASN1Sequence(Name = "SurnameSet", IsSet = true)]
        public class SurnameSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public SurName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "SurName", IsSet = false)]
        public class SurName
        {
            /// <summary>
            /// Optional even though the initializer gives it a value; it is dropped only if a
            /// caller sets it to null.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "SurnameOid",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier SurnameOid { get; set; } = new ObjectIdentifier("2.5.4.4");

            public SurName(string surnameString)
            {
                SurnameString = surnameString;
            }

            /// <summary>
            /// Also optional, unlike the string fields of the other name classes.
            /// </summary>
            [ASN1String(Name = "SurnameString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "SurnameStringEl",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public string SurnameString { get; set; }
        }

        [ASN1Sequence(Name = "EmailSet", IsSet = true)]
        public class EmailSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public EmailName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "EmailName", IsSet = false)]
        public class EmailName
        {
            /// <summary>
            /// Preset to 1.2.840.113549.1.9.1, the PKCS #9 email address attribute, which is
            /// outside the 2.5.4 arc.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "EmailOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier EmailOid { get; set; } = new ObjectIdentifier("1.2.840.113549.1.9.1");

            public EmailName(string emailString)
            {
                EmailString = emailString;
            }

            /// <summary>
            /// IA5String is ASCII-only, so addresses with non-ASCII characters are not
            /// representable as encoded here.
            /// </summary>
            [ASN1String(Name = "EmailString", StringType = UniversalTags.IA5String, IsUCS = false)]
            [ASN1Element(Name = "EmailStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string EmailString { get; set; }
        }

        [ASN1Sequence(Name = "StreetSet", IsSet = true)]
        public class StreetSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public StreetName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "StreetName", IsSet = false)]
        public class StreetName
        {
            /// <summary>
            /// Preset to 2.5.4.9.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "StreetOid",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier StreetOid { get; set; } = new ObjectIdentifier("2.5.4.9");

            public StreetName(string streetString)
            {
                StreetString = streetString;
            }

            [ASN1String(Name = "StreetString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "StreetStringEl",
                IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public string StreetString { get; set; }
        }

        /// <summary>
        /// Same one-element set shape as the others, but its inner element is optional.
        /// </summary>
        [ASN1Sequence(Name = "uzINNSet", IsSet = true)]
        public class uzINNSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public uzINNName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "uzINNName", IsSet = false)]
        public class uzINNName
        {
            /// <summary>
            /// Preset to 1.2.860.3.16.1.1; the uzPINFL OID below differs only in the last arc (.2).
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "uzINNOid",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier uzINNOid { get; set; } = new ObjectIdentifier("1.2.860.3.16.1.1");

            public uzINNName(string uzINNString)
            {
                // The this. qualifier is needed because the parameter has the same name as the
                // property.
                this.uzINNString = uzINNString;
            }

            [ASN1String(Name = "uzINNString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "uzINNStringEl",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public string uzINNString { get; set; }
        }


        [ASN1Sequence(Name = "uzPINFLSet", IsSet = true)]
        public class uzPINFLSet
        {
            [ASN1Element(Name = "Node1",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public uzPINFLName Node1 { get; set; }
        }

        [ASN1Sequence(Name = "uzPINFLName", IsSet = false)]
        public class uzPINFLName
        {
            /// <summary>
            /// Preset to 1.2.860.3.16.1.2; both OID and string are optional, matching uzINNName.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "uzPINFLOid",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier uzPINFLOid { get; set; } = new ObjectIdentifier("1.2.860.3.16.1.2");

            public uzPINFLName(string uzPINFLString)
            {
                // As in uzINNName, this. separates the property from the identically named
                // parameter.
                this.uzPINFLString = uzPINFLString;
            }

            [ASN1String(Name = "uzPINFLString", StringType = UniversalTags.PrintableString, IsUCS = false)]
            [ASN1Element(Name = "uzPINFLStringEl",
                IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public string uzPINFLString { get; set; }
        }
    }

    /// <summary>
    /// Root sequence of three fields in declared order: request body, signature algorithm,
    /// signature bits. None of them has a default.
    /// </summary>
    [ASN1Sequence(Name = "PKCS10", IsSet = false)]
    class Pkcs10
    {
        /// <summary>
        /// Must be non-null; it carries Version, Attributes, the key block and the extension
        /// request.
        /// </summary>
        [ASN1Element(Name = "Node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public CertificationRequestInfo Node1 { get; set; }

        /// <summary>
        /// SignatureAlgSeq has no preset OID, unlike most sequences here, so the caller must create
        /// it and assign SignatureOids.
        /// </summary>
        [ASN1Element(Name = "Node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public SignatureAlgSeq Node2 { get; set; }

        /// <summary>
        /// Holds the signature as a BitString; there is no default, so it stays null until a caller
        /// sets it.
        /// </summary>
        [ASN1BitString(Name = "")]
        [ASN1Element(Name = "SignatureBits", IsOptional = false, HasTag = false, HasDefaultValue = false)]
        public BitString SignatureBits { get; set; }

        /// <summary>
        /// Members are declared as version, subject, key, then extension request. The encoded field
        /// order depends on this declaration order, so reordering the properties changes the bytes
        /// that get signed.
        /// </summary>
        [ASN1Sequence(Name = "CertificationRequestInfo", IsSet = false)]
        public class CertificationRequestInfo
        {
            /// <summary>
            /// Zero by initializer and encoded as an INTEGER; it comes first because it is declared
            /// first.
            /// </summary>
            [ASN1Integer(Name = "")]
            [ASN1Element(Name = "Version", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public int Version { get; set; } = 0;

            /// <summary>
            /// The whole subject name tree; its eight mandatory sets all have to be non-null.
            /// </summary>
            [ASN1Element(Name = "AttributeNode", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public Attributes AttributeNode { get; set; }

            /// <summary>
            /// Marked optional, so a null key block is left out of the body instead of being
            /// required.
            /// </summary>
            [ASN1Element(Name = "PublicKeyNode", IsOptional = true, HasTag = false, HasDefaultValue = false)]
            public PublicKey PublicKeyNode { get; set; }

            /// <summary>
            /// The only element in the body flagged HasTag = true. Keep that flag when editing,
            /// since it changes the header written for this element.
            /// </summary>
            [ASN1Element(Name = "ExtensionNode", IsOptional = false, HasTag = true, HasDefaultValue = false)]
            public Extension ExtensionNode { get; set; }
        }

        /// <summary>
        /// A single-field sequence: just the algorithm OID, with no parameters field.
        /// </summary>
        [ASN1Sequence(Name = "SignatureAlgSeq", IsSet = false)]
        public class SignatureAlgSeq
        {
            /// <summary>
            /// No initializer, unlike the other OIDs in this file, so it is null until the caller
            /// sets it.
            /// </summary>
            [ASN1ObjectIdentifier(Name = "")]
            [ASN1Element(Name = "SignatureOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public ObjectIdentifier SignatureOids { get; set; }
        }

        /// <summary>
        /// Key block: the algorithm description, then the key bits, in declared order.
        /// </summary>
        [ASN1Sequence(Name = "PublicKey", IsSet = false)]
        public class PublicKey
        {
            /// <summary>
            /// Must be non-null; a new Alg already has its OID preset but still needs its Node1.
            /// </summary>
            [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public Alg Node1 { get; set; }

            /// <summary>
            /// The public key bits, filled by the caller because there is no default.
            /// </summary>
            [ASN1BitString(Name = "")]
            [ASN1Element(Name = "PublicKeyBits", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public BitString PublicKeyBits { get; set; }

            /// <summary>
            /// Algorithm block holding an OID and a nested parameter sequence, in that declared
            /// order. Both OIDs have fixed defaults.
            /// </summary>
            [ASN1Sequence(Name = "PublicKeyAlg", IsSet = false)]
            public class Alg
            {
                /// <summary>
                /// Fixed default; the nested Seq OID below is this value plus a trailing .1 arc.
                /// </summary>
                [ASN1ObjectIdentifier(Name = "")]
                [ASN1Element(Name = "PublicKeyOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public ObjectIdentifier PublicKeyOids { get; set; } = new ObjectIdentifier("1.2.860.3.15.1.1.2.1");

                /// <summary>
                /// Required nested sequence; new Seq() is ready to encode because its only member
                /// has a default.
                /// </summary>
                [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public Seq Node1 { get; set; }

                [ASN1Sequence(Name = "PublicKeyAlgSeq", IsSet = false)]
                public class Seq
                {
                    /// <summary>
                    /// Differs from Alg.PublicKeyOids only by the final .1.
                    /// </summary>
                    [ASN1ObjectIdentifier(Name = "")]
                    [ASN1Element(Name = "PublicKeyOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                    public ObjectIdentifier PublicKeyOids { get; set; } = new ObjectIdentifier("1.2.860.3.15.1.1.2.1.1");
                }
            }
        }

        /// <summary>
        /// Wraps the extension request. Building it needs Extension, then Seq, then Set, then Seq2,
        /// then the two extension objects, all of them non-null.
        /// </summary>
        [ASN1Sequence(Name = "Extension", IsSet = false)]
        public class Extension
        {
            /// <summary>
            /// Required; a new Seq comes with its OID preset, but its Node1 set still has to be
            /// created.
            /// </summary>
            [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
            public Seq Node1 { get; set; }

            /// <summary>
            /// Declared as the OID first, then the value set.
            /// </summary>
            [ASN1Sequence(Name = "Seq", IsSet = false)]
            public class Seq
            {
                /// <summary>
                /// Preset to 1.2.840.113549.1.9.14, the PKCS #9 extension request attribute.
                /// </summary>
                [ASN1ObjectIdentifier(Name = "")]
                [ASN1Element(Name = "ExtensionOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public ObjectIdentifier ExtensionOids { get; set; } = new ObjectIdentifier("1.2.840.113549.1.9.14");

                /// <summary>
                /// The attribute's value set, which wraps the list of extensions.
                /// </summary>
                [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public Set Node1 { get; set; }
            }

            /// <summary>
            /// IsSet = true with one member, so the extension list sits inside a one-element set.
            /// </summary>
            [ASN1Sequence(Name = "Set", IsSet = true)]
            public class Set
            {
                [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                public Seq2 Node1 { get; set; }

                /// <summary>
                /// A sequence of two extensions, key usage then extended key usage; a third would
                /// need a new property after Node2.
                /// </summary>
                [ASN1Sequence(Name = "Seq2", IsSet = false)]
                public class Seq2
                {
                    /// <summary>
                    /// Required; a new KeyUsage needs no further setup because all three of its
                    /// fields have defaults.
                    /// </summary>
                    [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                    public KeyUsage Node1 { get; set; }

                    /// <summary>
                    /// Required and encoded after Node1 because of declaration order.
                    /// </summary>
                    [ASN1Element(Name = "node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                    public ExtKeyUsage Node2 { get; set; }

                    /// <summary>
                    /// A three-field extension: OID, boolean flag, octet string, each preset.
                    /// </summary>
                    [ASN1Sequence(Name = "KeyUsage", IsSet = false)]
                    public class KeyUsage
                    {
                        [ASN1ObjectIdentifier(Name = "")]
                        [ASN1Element(Name = "KeyUsageOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public ObjectIdentifier KeyUsageOids { get; set; } = new ObjectIdentifier("2.5.29.15");

                        /// <summary>
                        /// Defaults to true. In the X.509 extension layout this position is the
                        /// critical flag.
                        /// </summary>
                        [ASN1Boolean()]
                        [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public bool BoolNode { get; set; } = true;

                        /// <summary>
                        /// Four preset bytes that the encoder writes as OCTET STRING content
                        /// without interpreting them, so any replacement must already be in its
                        /// final encoded form.
                        /// </summary>
                        [ASN1OctetString(Name = "")]
                        [ASN1Element(Name = "Node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public byte[] OctetNode { get; set; } = new byte[] { 3, 2, 4, 240 };
                    }

                    [ASN1Sequence(Name = "ExtKeyUsage", IsSet = false)]
                    public class ExtKeyUsage
                    {
                        [ASN1ObjectIdentifier(Name = "")]
                        [ASN1Element(Name = "ExtKeyUsageOids", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public ObjectIdentifier ExtKeyUsageOids { get; set; } = new ObjectIdentifier("2.5.29.37");

                        /// <summary>
                        /// Also true by default, so both extensions carry the flag set.
                        /// </summary>
                        [ASN1Boolean()]
                        [ASN1Element(Name = "node1", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public bool BoolNode { get; set; } = true;

                        /// <summary>
                        /// Twelve preset bytes written as the octet string content without change.
                        /// As with KeyUsage.OctetNode, edit them only as finished encoded bytes.
                        /// </summary>
                        [ASN1OctetString(Name = "")]
                        [ASN1Element(Name = "Node2", IsOptional = false, HasTag = false, HasDefaultValue = false)]
                        public byte[] OctetNode { get; set; } = new byte[] { 0x30, 0x0a, 0x06, 0x08, 0x2b, 0x06, 0x01, 0x05, 0x05, 0x07, 0x03, 0x04 };
                    }
                }
            }
        }
    }
    /* ReSharper restore UnusedMember.Global */
    /* ReSharper restore MemberCanBePrivate.Local */
    /* ReSharper restore MemberCanBePrivate.Global */
#pragma warning restore CS1591
}
