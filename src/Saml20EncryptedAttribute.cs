namespace MinoTia.Security.Saml20
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.ServiceModel;
    using System.Security.Principal;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.IdentityModel.Tokens;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Claims;
    using System.ServiceModel.Security.Tokens;
    using System.ServiceModel.Security;
    using System.IdentityModel.Selectors;

    /// <summary>
    /// Represents attribute values specified by the user.
    /// <code>
    /// &lt;complexType name="Saml20EncryptedAttributeType" final="#all">
    /// &lt;sequence>
    /// &lt;element ref="xenc:EncryptedDataType" />
    /// &lt;/sequence>
    /// &lt;/complexType>
    /// </code>
    /// </summary>
    public class Saml20EncryptedAttribute
    {
        private Saml20Attribute attribute;
        private EncryptionParameters encryptionParameters;
        /// <summary>
        /// The EncryptedData element as read; WriteXml writes it back when there are no
        /// encryption parameters.
        /// </summary>
        private XmlElement encryptedData;

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20EncryptedAttribute"/> class.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <param name="encryptionParameters">The encryption parameters.</param>
        public Saml20EncryptedAttribute(Saml20Attribute attribute, EncryptionParameters encryptionParameters)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException("attribute");
            }
            if (encryptionParameters == null)
            {
                throw new ArgumentNullException("encryptionParameters");
            }
            this.attribute = attribute;
            this.encryptionParameters = encryptionParameters;
        }

        /// <summary>
        /// Creates an instance of <see cref="Saml20EncryptedAttribute"/>.
        /// </summary>
        /// <param name="reader">The <see cref="XmlReader"/> stream from which the attribute is loaded.</param>
        /// <param name="serializer">The serialized used for serializing.</param>
        public Saml20EncryptedAttribute(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            this.ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <value>The attribute.</value>
        public Saml20Attribute Attribute
        {
            get { return this.attribute; }
        }

        /// <summary>
        /// Reads the Xml.
        /// </summary>
        /// <param name="reader">The XmlReader.</param>
        /// <param name="serializer">The serialized used for serializing.</param>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // The reader is assumed to sit on the EncryptedAttribute wrapper; Read steps inside it
            // so that the document loads the EncryptedData child, and ReadEndElement then consumes
            // the closing wrapper tag.
            reader.MoveToContent();
            reader.Read();

            XmlDocument doc = new XmlDocument();
            doc.Load(reader);

            reader.ReadEndElement();
            this.encryptedData = (XmlElement)doc.DocumentElement.CloneNode(true);

            SecurityToken token = null;
            SymmetricSecurityKey encryptionKey = null;

            // Only the first dsig KeyInfo child is used; the loop breaks after it, so any later
            // KeyInfo is left in the document.
            for (int i = 0; i < doc.DocumentElement.ChildNodes.Count; i++)
            {
                if (doc.DocumentElement.ChildNodes[i].LocalName == "KeyInfo" && doc.DocumentElement.ChildNodes[i].NamespaceURI == "http://www.w3.org/2000/09/xmldsig#")
                {
                    // KeyInfo is re-parsed from its own markup so the key identifier serializer
                    // gets a standalone dictionary reader positioned on that element.
                    XmlDictionaryReader keyReader = XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes(doc.DocumentElement.ChildNodes[i].OuterXml), XmlDictionaryReaderQuotas.Max);
                    SecurityKeyIdentifier keyId = Saml20Serializer.ReadSecurityKeyIdentifier(keyReader, keyInfoSerializer);

                    // A resolved token supplies its first key; otherwise the identifier is
                    // resolved straight to a key. Both paths cast to SymmetricSecurityKey, so an
                    // asymmetric key throws InvalidCastException here.
                    token = Saml20Serializer.ResolveSecurityToken(keyId, outOfBandTokenResolver);
                    if (token != null)
                    {
                        encryptionKey = (SymmetricSecurityKey)token.SecurityKeys[0];
                    }
                    else
                    {
                        encryptionKey = (SymmetricSecurityKey)Saml20Serializer.ResolveSecurityKey(keyId, outOfBandTokenResolver);
                    }

                    // KeyInfo is removed before EncryptedData.LoadXml, so only the cipher content
                    // and encryption method remain to be read.
                    doc.DocumentElement.RemoveChild(doc.DocumentElement.ChildNodes[i]);
                    keyReader.Close();
                    break;
                }
            }

            // Reached when no KeyInfo was present or neither resolution produced a key.
            if (encryptionKey == null)
            {
                throw new SecurityTokenException("Unable to get decryption key.");
            }

            EncryptedData encData = new EncryptedData();
            encData.LoadXml(doc.DocumentElement);

            EncryptedXml encrypter = new EncryptedXml();
            // The algorithm is chosen by the EncryptionMethod named in the incoming XML, not by
            // local settings.
            SymmetricAlgorithm alg = encryptionKey.GetSymmetricAlgorithm(encData.EncryptionMethod.KeyAlgorithm);
            byte[] data = encrypter.DecryptData(encData, alg);

            // The decrypted bytes are expected to be a complete serialized Attribute element.
            XmlDictionaryReader decryptedReader = XmlDictionaryReader.CreateTextReader(data, XmlDictionaryReaderQuotas.Max);

            this.attribute = new Saml20Attribute(decryptedReader, serializer, keyInfoSerializer, outOfBandTokenResolver);
            decryptedReader.Close();
        }

        /// <summary>
        /// Writes the Xml.
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        /// <param name="tokenSerializer">The token serializer used to write the key identifier.</param>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
        {
            // An attribute built from XML has no encryption parameters; it is written as read.
            if (this.encryptionParameters == null)
            {
                writer.WriteStartElement("EncryptedAttribute", "urn:oasis:names:tc:SAML:2.0:assertion");
                this.encryptedData.WriteTo(writer);
                writer.WriteEndElement();
                return;
            }

            MemoryStream ms = new MemoryStream();
            XmlDictionaryWriter dictionaryWriter = XmlDictionaryWriter.CreateTextWriter(ms);
            this.attribute.WriteXml(dictionaryWriter, tokenSerializer);
            dictionaryWriter.Flush();
            // The plaintext attribute is buffered in full so it can be encrypted in one call.
            ms.Position = 0;

            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            // A fresh random content key per write; its size comes from EncryptionParameters, and
            // nonzero bytes are used.
            byte[] secretKey = new byte[this.encryptionParameters.EncryptionKeySize];
            rng.GetNonZeroBytes(secretKey);

            // The content key is wrapped for the recipient by the wrapping token; the receiver
            // recovers it through the EncryptedKey clause built next.
            WrappedKeySecurityToken wrappedToken = new WrappedKeySecurityToken(Guid.NewGuid().ToString(),
                secretKey,
                this.encryptionParameters.EncryptedKeyAlgorithm,
                this.encryptionParameters.WrappingToken,
                this.encryptionParameters.WrappingTokenIdentifier);

            SecurityKeyIdentifier ski = new SecurityKeyIdentifier(
                    new EncryptedKeyIdentifierClause(wrappedToken.GetWrappedKey(), wrappedToken.WrappingAlgorithm, wrappedToken.WrappingTokenReference));

            EncryptedXml encrypter = new EncryptedXml();
            SymmetricAlgorithm alg = ((SymmetricSecurityKey)wrappedToken.SecurityKeys[0]).GetSymmetricAlgorithm(this.encryptionParameters.EncryptionAlgorithm);
            byte[] encData = encrypter.EncryptData(ms.ToArray(), alg);

            EncryptedData encryptedData = new EncryptedData();
            encryptedData.Type = EncryptedXml.XmlEncElementUrl;
            encryptedData.EncryptionMethod = new EncryptionMethod(this.encryptionParameters.EncryptionAlgorithm);
            encryptedData.CipherData.CipherValue = encData;
            // GetXml creates the element inside a new owner document, which is then reused below
            // to load the KeyInfo markup.
            XmlElement encryptedElement = encryptedData.GetXml();

            dictionaryWriter.Close();
            ms = new MemoryStream();
            dictionaryWriter = XmlDictionaryWriter.CreateTextWriter(ms);
            tokenSerializer.WriteKeyIdentifier(dictionaryWriter, ski);
            dictionaryWriter.Flush();
            ms.Position = 0;

            XmlDocument doc = encryptedElement.OwnerDocument;
            // Loading replaces the owner document's root but leaves encryptedElement valid, so the
            // cloned KeyInfo can be added as its child.
            doc.Load(ms);

            // KeyInfo goes before CipherData, the place the encryption schema gives it.
            encryptedElement.InsertBefore(doc.DocumentElement.CloneNode(true), encryptedElement["CipherData", EncryptedXml.XmlEncNamespaceUrl]);
            dictionaryWriter.Close();

            // Write Key Info / cipher value
            writer.WriteStartElement("EncryptedAttribute", "urn:oasis:names:tc:SAML:2.0:assertion");
            encryptedElement.WriteTo(writer);
            writer.WriteEndElement();
        }
    }
}
