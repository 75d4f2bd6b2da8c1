/*
 * Converts SAML 2.0 assertion XML into token objects and back, and is also the factory that
 * element classes call into while they parse. Each Load method passes the reader and the
 * serializer itself to the element's class. That class's ReadXml then loads its own children
 * through the same serializer, as Saml20Subject does with LoadSubjectConfirmation. ReadToken picks
 * a plain or an encrypted assertion by the current element's local name, and WriteToken writes
 * whichever form the token holds. The static helpers read and write key identifiers through a
 * SecurityTokenSerializer and turn them into keys or tokens, trying an optional resolver before
 * the identifier's own clauses.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// The serializer object for the Saml20 token.
    /// </summary>
    public class Saml20Serializer
    {
        /// <summary>
        /// The reader must already sit on the token element, because ReadToken does not move to
        /// content itself. On any other node LocalName does not match, and the encrypted-assertion
        /// branch is taken. outOfBandTokenResolver is not checked and is passed on as given, which
        /// may be null.
        /// </summary>
        public virtual Saml20SecurityToken ReadToken(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            if (keyInfoSerializer == null)
                throw new ArgumentNullException("keyInfoSerializer");

            Saml20SecurityToken token = null;

            // Only the local name is compared here, not the namespace URI. Any element that does
            // not match, such as EncryptedAssertion, goes to the else branch.
            if (reader.LocalName == Schema.Saml20Constants.Elements.Assertion || reader.LocalName == Schema.Saml20Constants.
                Namespaces.Saml20Assertion)
            {
                // LoadAssertion is virtual, so a subclass may return its own assertion type. The
                // null check covers an override that returns null, since the base method returns a
                // newly constructed object.
                Saml20Assertion assertion = LoadAssertion(reader, keyInfoSerializer, outOfBandTokenResolver);
                if (assertion == null)
                    throw new Exception("Unable to load SAML Assertion.");

                token = new Saml20SecurityToken(assertion);
            }
            else
            {
                // Every element that is not a plain assertion is handed to the encrypted-assertion
                // reader. A wrong element therefore fails inside that reader rather than here.
                Saml20EncryptedAssertion encryptedAssertion = LoadEncryptedAssertion(reader, keyInfoSerializer, outOfBandTokenResolver);

                if (encryptedAssertion == null)
                    throw new Exception("Unable to load SAML Assertion.");

                token = new Saml20SecurityToken(encryptedAssertion);
            }

            return token;
        }

        /// <summary>
        /// When the token holds both forms, only the encrypted one is written. token.Assertion is
        /// used only when EncryptedAssertion is null.
        /// </summary>
        public virtual void WriteToken(Saml20SecurityToken token, XmlWriter writer, SecurityTokenSerializer keyInfoSerializer)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            if (writer == null)
                throw new ArgumentNullException("writer");

            if (keyInfoSerializer == null)
                throw new ArgumentNullException("keyInfoSerializer");

            if (token.EncryptedAssertion != null)
                token.EncryptedAssertion.WriteXml(writer, keyInfoSerializer);
            else
                token.Assertion.WriteTo(writer, keyInfoSerializer);
        }

        // Saml20 Assertion related Loaders
        public Saml20Advice LoadAdvice(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            // Passing this lets the constructed element read its nested children through the same
            // serializer instance, including a subclass's overrides.
            return new Saml20Advice(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        public Saml20EncryptedAssertion LoadEncryptedAssertion(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20EncryptedAssertion(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        public virtual Saml20Assertion LoadAssertion(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20Assertion(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        // Saml20 Conditions related loaders
        public Saml20Condition LoadCondition(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            // OneTimeUse, AudienceRestriction and ProxyRestriction are the conditions this
            // serializer builds. Any other condition element throws, so supporting one means
            // overriding or extending this loader.
            if (reader.IsStartElement(Schema.Saml20Constants.Elements.OneTimeUse, Schema.Saml20Constants.
                Namespaces.Saml20Assertion))
            {
                return new Saml20OneTimeUse(reader, this, keyInfoSerializer, outOfBandTokenResolver);
            }

            if (reader.IsStartElement("AudienceRestriction", Schema.Saml20Constants.Namespaces.Saml20Assertion))
            {
                return new Saml20AudienceRestriction(reader, this, keyInfoSerializer, outOfBandTokenResolver);
            }

            if (reader.IsStartElement("ProxyRestriction", Schema.Saml20Constants.Namespaces.Saml20Assertion))
            {
                // Unlike the other conditions, this one is built empty and then filled by ReadXml,
                // which has the same effect as a reading constructor.
                Saml20ProxyRestriction proxyRestriction = new Saml20ProxyRestriction();
                proxyRestriction.ReadXml(reader, this, keyInfoSerializer, outOfBandTokenResolver);

                return proxyRestriction;
            }

            // IsStartElement checks both the local name and the namespace. A known condition name
            // in another namespace therefore also ends here, and the reader is left on that
            // element.
            throw new ArgumentException(string.Format("The condition {0} is not understood. Custom conditions" +
                " require custom serializer to be created.", reader.LocalName));
        }

        public Saml20Conditions LoadConditions(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20Conditions(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        // Saml20 Statement related loaders
        public Saml20Subject LoadSubject(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20Subject(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        /// <summary>
        /// The checks run in this order, and the first one that matches wins. IsStartElement moves
        /// to content first, so whitespace before the statement element is skipped.
        /// </summary>
        public Saml20Statement LoadStatement(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader.IsStartElement(Schema.Saml20Constants.Elements.AuthnStatement, Schema.Saml20Constants.
                Namespaces.Saml20Assertion))
            {
                return new Saml20AuthnStatement(reader, this, keyInfoSerializer, outOfBandTokenResolver);
            }

            if (reader.IsStartElement(Schema.Saml20Constants.Elements.AuthzDecisionStatement, Schema.Saml20Constants.
                Namespaces.Saml20Assertion))
            {
                return new Saml20AuthzDecisionStatement(reader, this, keyInfoSerializer, outOfBandTokenResolver);
            }

            if (reader.IsStartElement(Schema.Saml20Constants.Elements.AttributeStatement, Schema.Saml20Constants.
                Namespaces.Saml20Assertion))
            {
                return new Saml20AttributeStatement(reader, this, keyInfoSerializer, outOfBandTokenResolver);
            }

            // The unqualified name binds to the SecurityTokenException declared in this namespace,
            // not the one from System.IdentityModel.Tokens. C# prefers types in the enclosing
            // namespace over types brought in by using directives.
            throw new SecurityTokenException("Custom statements found. Please register a custom " +
                "serializer to handle custom statements.");
        }

        public Saml20SubjectConfirmation LoadSubjectConfirmation(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20SubjectConfirmation(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        public Saml20SubjectConfirmationData LoadSubjectConfirmationData(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            // Saml20SubjectConfirmationData has only a parameterless constructor, so reading has
            // to be a separate ReadXml call after construction.
            Saml20SubjectConfirmationData subjectConfirmationData = new Saml20SubjectConfirmationData();
            subjectConfirmationData.ReadXml(reader, this, keyInfoSerializer, outOfBandTokenResolver);

            return subjectConfirmationData;
        }

        public Saml20Attribute LoadAttribute(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20Attribute(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        public Saml20EncryptedAttribute LoadEncryptedAttribute(XmlReader reader, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            return new Saml20EncryptedAttribute(reader, this, keyInfoSerializer, outOfBandTokenResolver);
        }

        /// <summary>
        /// CanReadKeyIdentifier inspects the element the reader is on. The reader must therefore
        /// already be positioned on the key identifier element, such as ds:KeyInfo.
        /// </summary>
        internal static SecurityKeyIdentifier ReadSecurityKeyIdentifier(XmlReader reader, SecurityTokenSerializer tokenSerializer)
        {
            if (tokenSerializer == null)
                throw new ArgumentNullException("tokenSerializer");

            if (tokenSerializer.CanReadKeyIdentifier(reader))
            {
                return tokenSerializer.ReadKeyIdentifier(reader);
            }

            throw new InvalidOperationException("Unable to reader Security key Identifier.");
        }

        internal static void WriteSecurityKeyIdentifier(
            XmlWriter writer,
            SecurityKeyIdentifier ski,
            SecurityTokenSerializer tokenSerializer)
        {
            if (tokenSerializer == null)
                throw new ArgumentNullException("tokenSerializer");

            // The flag is set only on the single path that writes. Any identifier the serializer
            // reports it cannot write ends in the exception below.
            bool isWritten = false;

            if (tokenSerializer.CanWriteKeyIdentifier(ski))
            {
                tokenSerializer.WriteKeyIdentifier(writer, ski);
                isWritten = true;
            }

            if (!isWritten)
                throw new InvalidOperationException("Unable to write Security key identifier.");
        }

        /// <summary>
        /// Clauses are offered to the resolver one at a time, in order, and the first key it
        /// returns wins. For example, if clause 0 fails and clause 1 resolves, the key from clause
        /// 1 is returned, and clause 2 and later are never tried.
        /// </summary>
        internal static SecurityKey ResolveSecurityKey(SecurityKeyIdentifier ski, SecurityTokenResolver tokenResolver)
        {
            if (ski == null)
                throw new ArgumentNullException("ski");

            if (tokenResolver != null)
            {
                for (int i = 0; i < ski.Count; i++)
                {
                    SecurityKey sk = null;
                    if (tokenResolver.TryResolveSecurityKey(ski[i], out sk))
                    {
                        return sk;
                    }
                }
            }

            // Used only when there is no resolver or no clause resolved. SecurityKeyIdentifier
            // builds the key from the first of its clauses that can create one.
            if (ski.CanCreateKey)
            {
                return ski.CreateKey();
            }

            // Null means no key could be found or built, and callers must handle it.
            return null;
        }

        /// <summary>
        /// Sources are tried in a fixed order: the resolver with the whole identifier, then an RSA
        /// key clause, then a raw X.509 certificate clause. Each later step runs only while token
        /// is still null. ski is not null-checked here.
        /// </summary>
        internal static SecurityToken ResolveSecurityToken(SecurityKeyIdentifier ski, SecurityTokenResolver tokenResolver)
        {
            SecurityToken token = null;
            if (tokenResolver != null)
            {
                // The boolean result is ignored. The out parameter leaves token null when the
                // resolver fails, and that null is what lets the fallbacks below run.
                tokenResolver.TryResolveToken(ski, out token);
            }

            RsaKeyIdentifierClause rski;
            if (token == null && ski.TryFind<RsaKeyIdentifierClause>(out rski))
            {
                token = new RsaSecurityToken(rski.Rsa);
            }

            X509RawDataKeyIdentifierClause x509RawDataClause;
            if (token == null && ski.TryFind<X509RawDataKeyIdentifierClause>(out x509RawDataClause))
            {
                // The certificate is rebuilt from the raw bytes carried in the clause.
                // X509Certificate2 throws CryptographicException when those bytes are not a valid
                // certificate.
                token = new X509SecurityToken(new X509Certificate2(x509RawDataClause.GetX509RawData()));
            }

            return token;
        }
    }
}
