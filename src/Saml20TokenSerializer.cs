using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;
using System.Xml;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// The token serializer that the Saml20 token manager gives to WCF. It reads and writes
    /// saml:Assertion and saml:EncryptedAssertion tokens through the <see cref="Saml20Serializer"/>
    /// it was given, and hands every other token to its base.
    /// </summary>
    /// <remarks>The ds:KeyInfo element is read and written here, around the base's clause calls,
    /// and each clause is read from its own copy of the element, so that a clause reader that
    /// stops short of its end tag does not lose the place in the stream.</remarks>
    public class Saml20TokenSerializer : WSSecurityTokenSerializer
    {
        private Saml20Serializer samlSerializer;

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20TokenSerializer"/> class.
        /// </summary>
        /// <param name="securityVersion">The WS-Security version of the other tokens and clauses.</param>
        /// <param name="samlSerializer">The serializer of the SAML 2.0 tokens.</param>
        public Saml20TokenSerializer(SecurityVersion securityVersion, Saml20Serializer samlSerializer)
            : base(securityVersion)
        {
            if (samlSerializer == null)
            {
                throw new ArgumentNullException("samlSerializer");
            }

            this.samlSerializer = samlSerializer;
        }

        private static bool IsSamlToken(XmlReader reader)
        {
            return reader.IsStartElement(Saml20Constants.Elements.Assertion, Saml20Constants.Assertion)
                || reader.IsStartElement(Saml20Constants.Elements.EncryptedAssertion, Saml20Constants.Assertion);
        }

        protected override bool CanReadTokenCore(XmlReader reader)
        {
            return IsSamlToken(reader) || base.CanReadTokenCore(reader);
        }

        protected override SecurityToken ReadTokenCore(XmlReader reader, SecurityTokenResolver tokenResolver)
        {
            if (IsSamlToken(reader))
            {
                return this.samlSerializer.ReadToken(reader, this, tokenResolver);
            }

            return base.ReadTokenCore(reader, tokenResolver);
        }

        protected override bool CanWriteTokenCore(SecurityToken token)
        {
            return token is Saml20SecurityToken || base.CanWriteTokenCore(token);
        }

        protected override void WriteTokenCore(XmlWriter writer, SecurityToken token)
        {
            Saml20SecurityToken samlToken = token as Saml20SecurityToken;
            if (samlToken != null)
            {
                this.samlSerializer.WriteToken(samlToken, writer, this);
            }
            else
            {
                base.WriteTokenCore(writer, token);
            }
        }

        protected override bool CanReadKeyIdentifierCore(XmlReader reader)
        {
            return reader.IsStartElement(Saml20Constants.XmlDSig.KeyInfoName, Saml20Constants.XmlDSig.Namespace);
        }

        protected override SecurityKeyIdentifier ReadKeyIdentifierCore(XmlReader reader)
        {
            List<SecurityKeyIdentifierClause> clauses = new List<SecurityKeyIdentifierClause>();

            reader.ReadStartElement(Saml20Constants.XmlDSig.KeyInfoName, Saml20Constants.XmlDSig.Namespace);
            while (reader.IsStartElement())
            {
                // ReadNode leaves the stream after the clause's end tag, whatever the clause
                // reader does with its copy.
                XmlReader clauseReader = new XmlNodeReader(new XmlDocument().ReadNode(reader));
                clauseReader.MoveToContent();
                clauses.Add(this.ReadKeyIdentifierClause(clauseReader));
            }
            reader.ReadEndElement();

            return new SecurityKeyIdentifier(clauses.ToArray());
        }

        protected override bool CanWriteKeyIdentifierCore(SecurityKeyIdentifier keyIdentifier)
        {
            foreach (SecurityKeyIdentifierClause clause in keyIdentifier)
            {
                if (!this.CanWriteKeyIdentifierClause(clause))
                {
                    return false;
                }
            }

            return true;
        }

        protected override void WriteKeyIdentifierCore(XmlWriter writer, SecurityKeyIdentifier keyIdentifier)
        {
            writer.WriteStartElement(Saml20Constants.XmlDSig.KeyInfoName, Saml20Constants.XmlDSig.Namespace);
            foreach (SecurityKeyIdentifierClause clause in keyIdentifier)
            {
                this.WriteKeyIdentifierClause(writer, clause);
            }
            writer.WriteEndElement();
        }
    }
}
