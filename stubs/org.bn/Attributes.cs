// A stand-in for the BinaryNotes attributes (org.bn.attributes), written from their callers in
// Syrerel. Only the named arguments those callers use are here.
using System;

namespace org.bn.attributes
{
    /// <summary>
    /// The class is a SEQUENCE, or a SET when IsSet is true. Its members are the properties that
    /// carry org.bn attributes, in declaration order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ASN1Sequence : Attribute
    {
        public String Name { get; set; }
        public bool IsSet { get; set; }
    }

    /// <summary>
    /// A member of a sequence. HasTag gives it the implicit context tag [0].
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1Element : Attribute
    {
        public String Name { get; set; }
        public bool IsOptional { get; set; }
        public bool HasTag { get; set; }
        public bool HasDefaultValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1Integer : Attribute
    {
        public String Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1ObjectIdentifier : Attribute
    {
        public String Name { get; set; }
    }

    /// <summary>
    /// A string written under the universal tag StringType.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1String : Attribute
    {
        public String Name { get; set; }
        public int StringType { get; set; }
        public bool IsUCS { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1BitString : Attribute
    {
        public String Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1OctetString : Attribute
    {
        public String Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1Boolean : Attribute
    {
        public String Name { get; set; }
    }

    /// <summary>
    /// A NULL. Callers also use this class as the type of the property it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1Null : Attribute
    {
        public String Name { get; set; }
    }

    /// <summary>
    /// Bytes written as they stand: a whole encoded element, tag and length included.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ASN1Any : Attribute
    {
        public String Name { get; set; }
    }
}
