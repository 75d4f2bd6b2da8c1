namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Names of the SAML 2.0 core schema and of XML-DSig used by the assertion classes.
    /// </summary>
    public static class Saml20Constants
    {
        /// <summary>
        /// The SAML 2.0 assertion namespace.
        /// </summary>
        public const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
        public const string ASSERTION = Assertion;
        public const string XMLSIG_NAMESPACE = XmlDSig.Namespace;

        /// <summary>
        /// The forms of xs:dateTime that IssueInstant is read in: the one that WriteXml writes,
        /// and the same without the fraction; K takes the trailing Z as UTC.
        /// </summary>
        public static readonly string[] AcceptedDateTimeFormats = new string[] {
            "yyyy-MM-dd'T'HH:mm:ss.fffK",
            "yyyy-MM-dd'T'HH:mm:ssK"
        };

        public static class Elements
        {
            public const string Assertion = "Assertion";
            public const string Issuer = "Issuer";
            public const string Signature = "Signature";
            public const string Subject = "Subject";
            public const string Conditions = "Conditions";
            public const string Advice = "Advice";
            public const string AssertionIDRef = "AssertionIDRef";
            public const string AssertionURIRef = "AssertionURIRef";
            public const string EncryptedAssertion = "EncryptedAssertion";
            public const string Action = "Action";
            public const string Evidence = "Evidence";
        }

        public static class Attributes
        {
            public const string Version = "Version";
            public const string ID = "ID";
            public const string IssueInstant = "IssueInstant";
            public const string NameQualifier = "NameQualifier";
            public const string SPNameQualifier = "SPNameQualifier";
            public const string SPProviderID = "SPProviderID";
            public const string Format = "Format";
            public const string Namespace = "Namespace";
            public const string NotBefore = "NotBefore";
            public const string NotOnOrAfter = "NotOnOrAfter";
        }

        public static class XmlDSig
        {
            public const string Namespace = "http://www.w3.org/2000/09/xmldsig#";
            public const string SignatureName = "Signature";
            public const string KeyInfoName = "KeyInfo";
        }

        public static class SignedXml
        {
            public static class Elements
            {
                public const string KeyInfo = XmlDSig.KeyInfoName;
            }
        }
    }
}
