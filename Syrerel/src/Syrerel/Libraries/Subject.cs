/*
 * Holds the subject fields of a certificate request as public strings, each null until set;
 * nothing here checks or formats them.
 */
using System;

namespace Syrerel.Libraries
{
    /// <summary>
    /// The subject of a certificate request.
    /// </summary>
    public class Subject
    {
        public String commonName;
        public String street;
        public String locality;
        public String state;
        public String country;
        public String email;
        public String organisation;
        public String organisationUnit;
        public String uzINN;
        public String uzPINFL;
    }
}
