/*
 * Groups SAML 2.0 and XML-DSig names under the Schema namespace. Where a name also exists in
 * MinoTia.Security.Saml20.Saml20Constants, the constant here refers to that one, so each value is
 * kept in a single place.
 */
namespace MinoTia.Security.Saml20.Schema
{
    /// <summary>
    /// Names of the SAML 2.0 core schema, grouped as the serializer and the subject classes read
    /// them.
    /// </summary>
    public static class Saml20Constants
    {
        public static class Elements
        {
            /// <summary>
            /// The Saml20. prefix is needed because this class's own name hides the outer
            /// Saml20Constants inside this namespace.
            /// </summary>
            public const string Assertion = Saml20.Saml20Constants.Elements.Assertion;
            /// <summary>
            /// These names are defined only here and have no counterpart in the outer class.
            /// </summary>
            public const string OneTimeUse = "OneTimeUse";
            public const string AuthnStatement = "AuthnStatement";
            public const string AuthzDecisionStatement = "AuthzDecisionStatement";
            public const string AttributeStatement = "AttributeStatement";
            public const string Subject = Saml20.Saml20Constants.Elements.Subject;
            public const string SubjectConfirmation = "SubjectConfirmation";
            public const string SubjectConfirmationData = "SubjectConfirmationData";
        }

        public static class Namespaces
        {
            public const string Saml20Assertion = Saml20.Saml20Constants.Assertion;
        }

        public static class Attributes
        {
            public const string Method = "Method";
            public const string NotBefore = Saml20.Saml20Constants.Attributes.NotBefore;
            public const string NotOnOrAfter = Saml20.Saml20Constants.Attributes.NotOnOrAfter;
            public const string Recipient = "Recipient";
            public const string Address = "Address";
            public const string InResponseTo = "InResponseTo";
        }
    }

    /// <summary>
    /// Names of XML-DSig.
    /// </summary>
    public static class XmlDSig
    {
        /// <summary>
        /// Refers to the outer XmlDSig names instead of repeating the namespace URI.
        /// </summary>
        public const string Namespace = Saml20.Saml20Constants.XmlDSig.Namespace;

        public static class Elements
        {
            public const string KeyInfo = Saml20.Saml20Constants.XmlDSig.KeyInfoName;
        }
    }
}
