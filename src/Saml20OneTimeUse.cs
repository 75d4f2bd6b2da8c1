namespace MinoTia.Security.Saml20
{
    using System;
    using System.Xml;
    using System.Security.Principal;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Selectors;
    using System.ServiceModel.Security.Tokens;
    using System.Security.Cryptography;


    /// <summary>
    /// Delineates whether the relying party will bind to the issued Security Token.
    /// <code>
    /// &lt;complexType name="OneTimeUseType"/>
    /// </code>
    /// The preceding schema outline indicates:
    /// OneTimeUseType
    /// Indicates if the security token is to be used only once by a relying party. This requirement DOES NOT indicate that the relying party needs to TAKE ANY ACTION. It merely communicates that a copy of the security token (or data from it) should not be cached for reuse.
    /// </summary>
    public class Saml20OneTimeUse : Saml20Condition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20OneTimeUse"/> class.
        /// </summary>
        public Saml20OneTimeUse()
        { }

        /// <summary>
        /// Creates an instance of <see cref="Saml20OneTimeUse"/> by the specified <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="reader">The <see cref="XmlReader"/> stream from which the assertion is loaded.</param>
        /// <param name="serializer">The serialized used for serializing.</param>
        public Saml20OneTimeUse(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            // All content is taken from the reader; the element carries no attributes or children.
            this.ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }

        /// <summary>
        /// Makes this token readonly.
        /// <para>
        /// A ready only token cannot be modified, more specifically an exception
        /// is always thrown when attempting to set any values.
        /// </para>
        /// </summary>
        public override void MakeReadOnly()
        { }

        /// <summary>
        /// Reads the Xml to construct this instance.
        /// </summary>
        /// <param name="reader">The XmlReader.</param>
        /// <param name="serializer">The serialized used for serializing.</param>
        public override void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Both empty and non-empty forms are accepted; for an empty element a single Read
            // moves past it.
            if (reader.IsEmptyElement)
            {
                reader.MoveToContent();
                reader.Read();
                return;
            }

            reader.MoveToContent();
            reader.Read();
            // <element ref="saml:OneTimeUse">
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the Xml.
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        public override void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartElement("OneTimeUse", "urn:oasis:names:tc:SAML:2.0:assertion");
            writer.WriteEndElement();
        }
    }
}
