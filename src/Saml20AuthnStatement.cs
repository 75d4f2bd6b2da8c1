using System;
using System.Xml;
using System.Globalization;
using System.IdentityModel.Selectors;
using System.IdentityModel.Policy;
using System.IdentityModel.Claims;
using System.Collections.Generic;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// The SAML authentication statement asserts to the SAML relying party that the 
    /// subject was authenticated by a particular means at a particular time. Zero 
    /// or more <AuthnStatement> elements are allowed per assertion. 
    /// 
    /// Schema Definition: 
    /// <complexType name="AuthnStatementType">
    /// <complexContent>
    ///   <extension base="saml:StatementAbstractType">
    ///     <sequence>
    ///       <element ref="saml:SubjectLocality" minOccurs="0"/>
    ///       <element ref="saml:AuthnContext"/>
    ///   </sequence>
    ///     <attribute name="AuthnInstant" type="dateTime" use="required"/>
    ///     <attribute name="SessionIndex" type="string" use="optional"/>
    ///     <attribute name="SessionNotOnOrAfter" type="dateTime" use="optional"/>
    ///   </extension>
    /// </complexContent>
    /// </complexType>
    /// <element name="AuthnStatement" type="saml:AuthnStatementType"/>
    /// </summary>
    public class Saml20AuthnStatement : Saml20Statement
    {
        /// <summary>
        /// Both constructors start this at the current UTC time and ReadXml replaces it; it is
        /// always written out.
        /// </summary>
        DateTime authInstance;
        string sessionIndex;
        /// <summary>
        /// DateTime.MaxValue stands for a session without an end time, and it is still written to
        /// XML as a timestamp.
        /// </summary>
        DateTime sessionNotOnOrAfter;
        string address;
        string dnsName;
        Uri authnContextClassRef;
        Uri authnContextDeclRef;
        /// <summary>
        /// Assigned in every constructor, because it is readonly and has no field initializer.
        /// </summary>
        readonly ImmutableCollection<Uri> authenticatingAuthority;
        bool isReadOnly;
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public Saml20AuthnStatement()
        {
            this.authInstance = DateTime.UtcNow;
            this.sessionNotOnOrAfter = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            this.authenticatingAuthority = new ImmutableCollection<Uri>();
        }

        /// <summary>
        /// The consstructor, for specifying the contents of the xml to create the statement.
        /// </summary>
        /// <param name="reader">Reads from large autentication XML data source.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public Saml20AuthnStatement(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            this.authInstance = DateTime.UtcNow;
            this.sessionNotOnOrAfter = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            this.authenticatingAuthority = new ImmutableCollection<Uri>();
            ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }

        /// <summary>
        /// Constructor - creates a new instance of SAML authentication statement.
        /// </summary>
        /// <param name="authInstance">Instance of authentication session.</param>
        /// <param name="authnContextClassRef">The reference URI to the authentication context class.</param>
        /// <param name="authnContextDeclRef">The reference URI to the authentication context declaration.</param>
        /// <param name="authenticatingAuthority">The list of authentication authority URIs for this statement.</param>
        public Saml20AuthnStatement(DateTime authInstance, Uri authnContextClassRef, Uri authnContextDeclRef, IEnumerable<Uri> authenticatingAuthority)
        {
            this.authInstance = DateTime.UtcNow;
            this.sessionNotOnOrAfter = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            this.authenticatingAuthority = new ImmutableCollection<Uri>();
            // At least one context reference is required; the other may stay null.
            if (authnContextClassRef == null && authnContextDeclRef == null)
            {
                throw new ArgumentException("AuthnStatement requires at least on authnContextClassRef or a authnContextDeclRef.");
            }
            this.authInstance = authInstance;
            this.authnContextClassRef = authnContextClassRef;
            this.authnContextDeclRef = authnContextDeclRef;
            // A null sequence throws NullReferenceException here.
            foreach (Uri uri in authenticatingAuthority)
            {
                this.authenticatingAuthority.Add(uri);
            }
        }

        /// <summary>
        /// The time instant of authentication.
        /// </summary>
        public DateTime AuthInstance
        {
            get
            {
                return authInstance;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only");
                }
                authInstance = value;
            }
        }

        /// <summary>
        /// This is an identifier of an <AuthnStatement> issued by an IdP. When the 
        /// <SessionIndex> attribute is combined with the name of the identity 
        /// provider, it uniquely identifies a principal's session with that provider.
        /// </summary>
        public string SessionIndex
        {
            get
            {
                return sessionIndex;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                sessionIndex = value;
            }
        }

        /// <summary>
        /// The <SessionNotOnOrAfter> attribute indicates the time instance at which the 
        /// IdP considers the session to have ended and accordingly, any service 
        /// provider security context resulting from them to be ended. 
        /// </summary>
        public DateTime SessionNotOnOrAfter
        {
            get
            {
                return sessionNotOnOrAfter;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                sessionNotOnOrAfter = value;
            }
        }

        /// <summary>
        /// The Network address or location from where the principle identified by the argument 
        /// to the claimset is authenticated.
        /// </summary>
        public string Address
        {
            get
            {
                return address;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                // Null is rejected, so once set the locality can only be changed, not cleared;
                // WriteXml leaves out null fields.
                if(value == null)
                {
                    throw new ArgumentNullException("value");
                }
                address = value;
            }
        }

        /// <summary>
        /// The DNS name of the principal identified by the claimset.
        /// </summary>
        public string DNSName
        {
            get
            {
                return dnsName;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                dnsName = value;
            }
        }
        
        /// <summary>
        /// The reference URI to the authentication context class.
        /// </summary>
        public Uri AuthnContextClassRef
        {
            get
            {
                return authnContextClassRef;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                authnContextClassRef = value; 
            }
        }

        /// <summary>
        /// The reference URI to the authentication context declaration.
        /// </summary>
        public Uri AuthnContextDeclRef
        {
            get
            {
                return authnContextDeclRef;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                authnContextDeclRef = value; 
            }
        }

        /// <summary>
        /// The list of authentication authority URIs through which the authentication 
        /// was performed. 
        /// </summary>
        public IList<Uri> AuthenticatingAuthority
        {
            get
            {
                return authenticatingAuthority;
            }            
        }
        
        /// <summary>
        /// Governs the validity of the saml:AuthnStatement.
        /// </summary>
        void CheckObjectValidity()
        {
            // Same rule as the constructor and ReadXml: at least one of the two references.
            if (authnContextClassRef == null && authnContextDeclRef == null)
            {
                throw new InvalidOperationException("saml:AuthnStatement should have an authnContextClassRef or an authnContextDeclRef specified.");
            }
        }

        /// <summary>
        /// Makes the current instance of saml:AuthnStatement read-only.
        /// </summary>
        public override void MakeReadOnly()
        {
            if (!isReadOnly)
            {
                authenticatingAuthority.MakeReadOnly();
                isReadOnly = true;
            }
        }

        public override IAuthorizationPolicy CreatePolicy(ClaimSet issuer, Saml20Assertion assertion, Saml20SecurityTokenAuthenticator tokenAuthenticator)
        {
            return CreateSubjectPolicy(issuer, assertion, tokenAuthenticator);
        }

        /// <summary>
        /// De-Serializes the XML steam to saml:AuthenticationStatement.
        /// </summary>
        /// <param name="reader">Reads the xml data.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public override void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            string authInstant = reader.GetAttribute("AuthnInstant");
            if (string.IsNullOrEmpty(authInstant))
            {
                throw new SecurityTokenException("<saml:AuthnStatement> is missing the required AuthnInstant attribute.");
            }

            // Parsed with the invariant culture, a "Z" value straight to UTC; ToUniversalTime
            // treats an unspecified kind as local time.
            this.authInstance = DateTime.Parse(authInstant, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToUniversalTime();

            // Optional - SessionIndex
            this.sessionIndex = reader.GetAttribute("SessionIndex");

            //Optional - SessionNotOnOrAfter.
            authInstant = reader.GetAttribute("SessionNotOnOrAfter");
            if (!string.IsNullOrEmpty(authInstant))
            {
                this.sessionNotOnOrAfter = DateTime.Parse(authInstant, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToUniversalTime();
            }
            // Steps past the AuthnStatement start tag so the optional SubjectLocality can be
            // tested.
            reader.Read();

            // Optional - SubjectLocality.
            if (reader.IsStartElement("SubjectLocality", "urn:oasis:names:tc:SAML:2.0:assertion"))
            {
                this.address = reader.GetAttribute("Address");
                this.dnsName = reader.GetAttribute("DNSName");
                // An empty SubjectLocality has no end tag, so it is passed with Read alone;
                // otherwise its start tag is passed before ReadEndElement.
                if (reader.IsEmptyElement)
                {
                    reader.MoveToContent();
                    reader.Read();
                }
                else
                {
                    reader.Read();
                    reader.ReadEndElement();
                }
            }

            // Read the authentication context.
            reader.ReadStartElement("AuthnContext", "urn:oasis:names:tc:SAML:2.0:assertion");
            // Class reference before declaration reference, the order the schema sequence
            // requires.
            if (reader.IsStartElement("AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:assertion"))
            {
                string uri = reader.ReadString();
                if (string.IsNullOrEmpty(uri))
                {
                    throw new SecurityTokenException("<saml:AuthnContext> cannot have null or empty string as the AuthnContextClassRef element value.");
                }
                authnContextClassRef = new Uri(uri);
                reader.ReadEndElement();
            }
            if (reader.IsStartElement("AuthnContextDeclRef", "urn:oasis:names:tc:SAML:2.0:assertion"))
            {
                string uri = reader.ReadString();
                if (string.IsNullOrEmpty(uri))
                {
                    throw new SecurityTokenException("<saml:AuthnContext> cannot have null or empty string as the AuthnContextDeclRef element.");
                }
                authnContextDeclRef = new Uri(uri);
                reader.ReadEndElement();
            }
            // Same rule as the constructor: at least one of the two references must be present.
            if (authnContextClassRef == null && authnContextDeclRef == null)
            {
                throw new SecurityTokenException("<saml:AuthnContext> should have <saml:AuthnContextClassRef> or <saml:AuthnContextDeclRef>,");
            }
            while(reader.IsStartElement("AuthenticatingAuthority", "urn:oasis:names:tc:SAML:2.0:assertion"))
            {
                // Authorities are read inside AuthnContext, after the references; an empty value
                // makes the Uri constructor throw.
                authenticatingAuthority.Add(new Uri(reader.ReadString()));
                reader.ReadEndElement();
            }
            // The first call closes AuthnContext, the second closes AuthnStatement.
            reader.ReadEndElement();
            reader.ReadEndElement();
        }
        
        /// <summary>
        /// Serializes the SAML authentication statement to the XML stream.
        /// </summary>
        /// <param name="writer">The XML stream to write the data to.</param>
        public override void WriteXml(XmlWriter writer, SecurityTokenSerializer serializer)
        {
            CheckObjectValidity();
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartElement("AuthnStatement", "urn:oasis:names:tc:SAML:2.0:assertion");

            // The "Z" is a literal, so a local time is converted to UTC first.
            writer.WriteAttributeString("AuthnInstant", this.authInstance.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            if (sessionIndex != null)
            {
                writer.WriteAttributeString("SessionIndex", this.sessionIndex);
            }
            // Always written, so a default statement emits DateTime.MaxValue as the session end.
            writer.WriteAttributeString("SessionNotOnOrAfter", this.sessionNotOnOrAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));

            // Optional - SubjectLocality
            if (address != null || dnsName != null)
            {
                writer.WriteStartElement("SubjectLocality", "urn:oasis:names:tc:SAML:2.0:assertion");
                if (address != null)
                {
                    writer.WriteAttributeString("Address", address);
                }

                if (dnsName != null)
                {
                    writer.WriteAttributeString("DNSName", dnsName);
                }
                writer.WriteEndElement();
            }

            // Authentication context.
            writer.WriteStartElement("AuthnContext", "urn:oasis:names:tc:SAML:2.0:assertion");

            if (authnContextClassRef != null)
            {
                writer.WriteStartElement("AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:assertion");
                // AbsoluteUri throws for a relative Uri; values from ReadXml are always absolute.
                writer.WriteString(authnContextClassRef.AbsoluteUri);
                writer.WriteEndElement();
            }

            if (authnContextDeclRef != null)
            {
                writer.WriteStartElement("AuthnContextDeclRef", "urn:oasis:names:tc:SAML:2.0:assertion");
                writer.WriteString(authnContextDeclRef.AbsoluteUri);
                writer.WriteEndElement();
            }

            if (authenticatingAuthority.Count > 0)
            {
                for (int counter = 0; counter < authenticatingAuthority.Count; counter++)
                {
                    writer.WriteStartElement("AuthenticatingAuthority", "urn:oasis:names:tc:SAML:2.0:assertion");
                    writer.WriteString(authenticatingAuthority[counter].AbsoluteUri);
                    writer.WriteEndElement();
                }
            }
            
            // Closes AuthnContext.
            writer.WriteEndElement();
            writer.WriteEndElement();  //AuthnStatement
        }
    }
}
