/*
 * Holds a SAML 2.0 SubjectConfirmationData element: its validity window, Recipient, InResponseTo,
 * Address, and the key identifiers together with the keys resolved from them. The serializer
 * creates an instance with the parameterless constructor and then calls ReadXml. ReadXml fills the
 * fields from the element's attributes and any ds:KeyInfo children, resolving each identifier to a
 * key as it reads. WriteXml emits the element again, leaving out values that are still unset.
 * Saml20SubjectConfirmation.MakeReadOnly calls MakeReadOnly here, after which every scalar setter
 * throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Xml;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Represents a Saml20 Subject confirmation data.
    /// </summary>
    public class Saml20SubjectConfirmationData
    {
        #region Member Variables
        private DateTime notBefore;
        /// <summary>
        /// Read from and written to the NotOnOrAfter attribute.
        /// </summary>
        private DateTime notAfter;
        private Uri recipient;
        private string inResponseTo;
        private string address;
        /// <summary>
        /// ReadXml adds to keyInfos and keys in step, so after a read keys[i] is the key resolved
        /// from keyInfos[i]. Adding through KeyInfos or SecurityKeys directly does not keep the two
        /// lists paired.
        /// </summary>
        private readonly ImmutableCollection<SecurityKeyIdentifier> keyInfos;
        private readonly ImmutableCollection<SecurityKey> keys;
        private bool isReadOnly;
        #endregion Member Variables

        #region Constructor


        public Saml20SubjectConfirmationData()
        {
            // MinValue and MaxValue mean no limit. WriteXml leaves an attribute out when its bound
            // still equals one of these sentinels, so they are marked UTC, not converted.
            notBefore = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            notAfter = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            keyInfos = new ImmutableCollection<SecurityKeyIdentifier>();
            keys = new ImmutableCollection<SecurityKey>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The value is stored as given. WriteXml calls ToUniversalTime, so a value whose Kind is
        /// Unspecified is treated as local time when it is written.
        /// </summary>
        public DateTime NotBefore
        {
            get { return notBefore; }
            set
            {
                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                notBefore = value;
            }
        }

        public DateTime NotAfter
        {
            get { return notAfter; }
            set
            {
                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                notAfter = value;
            }
        }

        public Uri Recipient
        {
            get { return recipient; }
            set
            {
                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                recipient = value;
            }
        }

        public string InResponseTo
        {
            get { return inResponseTo; }
            set
            {
                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                inResponseTo = value;
            }
        }

        public string Address
        {
            get { return address; }
            set
            {
                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                address = value;
            }
        }

        public IList<SecurityKeyIdentifier> KeyInfos
        {
            get { return keyInfos; }
        }

        /// <summary>
        /// Only the identifiers in KeyInfos are written by WriteXml. These keys exist only in
        /// memory.
        /// </summary>
        public IList<SecurityKey> SecurityKeys
        {
            get { return keys; }
        }

        #endregion

        #region Methods


        /// <summary>
        /// Make the object immutable.
        /// </summary>
        public void MakeReadOnly()
        {
            // Both lists are frozen, the identifiers and their keys.
            if (!isReadOnly)
            {
                keyInfos.MakeReadOnly();
                keys.MakeReadOnly();
                isReadOnly = true;
            }
        }

        #region Serialization/Deserialization

        /// <summary>
        /// The reader must be on the SubjectConfirmationData start element. keyInfoSerializer and
        /// outOfBandTokenResolver are used without null checks, so both are needed whenever KeyInfo
        /// children are present. An absent or empty attribute leaves the constructor default in
        /// place.
        /// </summary>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // GetAttribute does not move the reader. It stays on the element for the
            // IsEmptyElement check below.
            if (reader.AttributeCount > 0)
            {
                string attributeValue;

                // The text is parsed under the invariant culture, a "Z" value straight to UTC, and
                // then moved to UTC. A value that cannot be parsed throws FormatException.
                attributeValue = reader.GetAttribute(Schema.Saml20Constants.Attributes.NotBefore);
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    // For example, a value at 10:30 with a +02:00 offset is stored as 08:30 with
                    // Kind Utc.
                    notBefore = DateTime.Parse(attributeValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToUniversalTime();
                }

                attributeValue = reader.GetAttribute(Schema.Saml20Constants.Attributes.NotOnOrAfter);
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    notAfter = DateTime.Parse(attributeValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToUniversalTime();
                }

                attributeValue = reader.GetAttribute(Schema.Saml20Constants.Attributes.Recipient);
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    // Uri(string) accepts only absolute URIs. A relative or malformed Recipient
                    // throws UriFormatException.
                    recipient = new Uri(attributeValue);
                }

                attributeValue = reader.GetAttribute(Schema.Saml20Constants.Attributes.InResponseTo);
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    inResponseTo = attributeValue;
                }

                attributeValue = reader.GetAttribute(Schema.Saml20Constants.Attributes.Address);
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    address = attributeValue;
                }
            }

            // An empty element has no children and no end tag. Read steps past it, and
            // MoveToContent then skips whitespace to the next content node.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                reader.MoveToContent();
                return;
            }

            // Moves past the start tag. IsStartElement below moves to content, so whitespace
            // before the first KeyInfo does not matter.
            reader.Read();

            // Only consecutive ds:KeyInfo children are read. Any other child stops the loop, and
            // ReadEndElement then throws XmlException because the reader is not on the end tag.
            while (reader.IsStartElement(Schema.XmlDSig.Elements.KeyInfo, Schema.XmlDSig.Namespace))
            {
                // ReadKeyIdentifier consumes the whole KeyInfo element, which advances the reader
                // so the loop reaches the next sibling.
                SecurityKeyIdentifier ski = keyInfoSerializer.ReadKeyIdentifier(reader);
                SecurityKey key = null;

                // Clauses are tried in order and the first one resolved supplies the key. With
                // clauses A and B, where only B resolves, the key comes from B.
                foreach (SecurityKeyIdentifierClause clause in ski)
                {
                    if (outOfBandTokenResolver.TryResolveSecurityKey(clause, out key))
                        break;
                }

                // A KeyInfo whose clauses all fail to resolve aborts the whole read. Identifiers
                // are therefore never stored without a key.
                if (key == null)
                    throw new SecurityTokenException("Unable to resolve a Security Token Reference for the Subject.");

                // Both adds happen only after resolution succeeds, which keeps the two lists the
                // same length.
                keyInfos.Add(ski);
                keys.Add(key);
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Attributes are written first and the key identifiers after them. The resolved keys are
        /// not written. An identifier the token serializer cannot write is left out.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            if (tokenSerializer == null)
                throw new ArgumentNullException("tokenSerializer");

            writer.WriteStartElement(Schema.Saml20Constants.Elements.SubjectConfirmationData, Schema.Saml20Constants.Namespaces.Saml20Assertion);

            // Writes in UTC with millisecond precision, for example 2010-05-01T08:30:00.000Z. A
            // local time is converted to UTC first.
            if (notBefore != DateTime.MinValue)
                writer.WriteAttributeString(Schema.Saml20Constants.Attributes.NotBefore, notBefore.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));

            // DateTime equality compares ticks and ignores Kind. The UTC-marked sentinels from the
            // constructor therefore still equal MinValue and MaxValue, and these attributes are
            // omitted.
            if (notAfter != DateTime.MaxValue)
                writer.WriteAttributeString(Schema.Saml20Constants.Attributes.NotOnOrAfter, notAfter.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));

            if (recipient != null)
                writer.WriteAttributeString(Schema.Saml20Constants.Attributes.Recipient, recipient.ToString());

            // A value of null is omitted, but an empty string is written as an empty attribute.
            // ReadXml ignores empty attributes, so such a value comes back as null.
            if (inResponseTo != null)
                writer.WriteAttributeString(Schema.Saml20Constants.Attributes.InResponseTo, inResponseTo);

            if (Address != null)
                writer.WriteAttributeString(Schema.Saml20Constants.Attributes.Address, address);

            for (int i = 0; i < keyInfos.Count; i++)
            {
                if (tokenSerializer.CanWriteKeyIdentifier(keyInfos[i]))
                    tokenSerializer.WriteKeyIdentifier(writer, keyInfos[i]);
            }

            writer.WriteEndElement();
        }

        #endregion Serialization/Deserialization

        #endregion Methods
    }
}
