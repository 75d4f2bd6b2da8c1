using System;
using System.IO;
using System.Xml;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Security;
using System.Security.Cryptography.Xml;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace MinoTia.Security.Saml20
{
	//<element name="EncryptedAssertion" type="saml:EncryptedElementType"/>
	//<complexType name="EncryptedElementType">
	//  <sequence>
	//    <element ref="xenc:EncryptedData"/>
	//    <element ref="xenc:EncryptedKey" minOccurs="0" maxOccurs="unbounded"/>
	//  </sequence>
	//</complexType>
	public partial class Saml20EncryptedAssertion
	{
		public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
		{
			// A read instance has no encryption parameters; its EncryptedData is written as read.
			if (encryptionParameters == null)
			{
				writer.WriteStartElement(Saml20Constants.Elements.EncryptedAssertion, Saml20Constants.ASSERTION);
				encryptedData.WriteTo(writer);
				writer.WriteEndElement();
				return;
			}

			MemoryStream ms = new MemoryStream();
			XmlDictionaryWriter dictionaryWriter = XmlDictionaryWriter.CreateTextWriter(ms);
			// The assertion is serialized into memory first; the bytes are the plaintext for
			// encryption.
			assertion.WriteTo(dictionaryWriter, tokenSerializer);
			dictionaryWriter.Flush();
			ms.Position = 0;

			// NOTE: The symmetric key is not stored on disk and thus cannot be reused when deserializing the Saml20EncryptedAssertion object.

			// generate key for encryption
			RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
			byte[] secretKey = new byte[encryptionParameters.EncryptionKeySize];
			// EncryptionKeySize is a byte count. Non-zero bytes are requested, so no key byte is
			// ever zero.
			rngCsp.GetNonZeroBytes(secretKey);

			// The content key is wrapped under WrappingToken; a reader needs that token's key to
			// unwrap it.
			WrappedKeySecurityToken symmetricKey = new WrappedKeySecurityToken(Guid.NewGuid().ToString(), secretKey, encryptionParameters.EncryptedKeyAlgorithm, encryptionParameters.WrappingToken, encryptionParameters.WrappingTokenIdentifier);

			// generate key identifier
			SecurityKeyIdentifierClause[] clauses = { new EncryptedKeyIdentifierClause(symmetricKey.GetWrappedKey(), symmetricKey.WrappingAlgorithm, symmetricKey.WrappingTokenReference) };			
			SecurityKeyIdentifier ski = new SecurityKeyIdentifier(clauses);

			// encrypt the data
			EncryptedXml ex = new EncryptedXml();
			SymmetricAlgorithm algorithm = ((SymmetricSecurityKey)symmetricKey.SecurityKeys[0]).GetSymmetricAlgorithm(encryptionParameters.EncryptionAlgorithm);
			byte[] encrypted = ex.EncryptData(ms.ToArray(), algorithm);
			
			// Construct the encrypted data
			EncryptedData ed = new EncryptedData();
			// Marks the ciphertext as a whole XML element, not element content.
			ed.Type = EncryptedXml.XmlEncElementUrl;
			ed.EncryptionMethod = new EncryptionMethod(encryptionParameters.EncryptionAlgorithm);
			ed.CipherData.CipherValue = encrypted;

			// Copy the encrypted data into another stream allowing us to XmlWrite the encrypted data into the output
			XmlElement encryptedElement = ed.GetXml();

			dictionaryWriter.Close();
			
			ms = new MemoryStream();
			dictionaryWriter = XmlDictionaryWriter.CreateTextWriter(ms);
			tokenSerializer.WriteKeyIdentifier(dictionaryWriter, ski);
			dictionaryWriter.Flush();
			ms.Position = 0;

			// The key identifier is loaded into the same owner document so its node can be
			// added to encryptedElement.
			XmlDocument keyDoc = encryptedElement.OwnerDocument;
			keyDoc.Load(ms);

			// insert key info before CipherData, where the encryption schema places it
			encryptedElement.InsertBefore(keyDoc.DocumentElement.CloneNode(true), encryptedElement["CipherData", EncryptedXml.XmlEncNamespaceUrl]);

			dictionaryWriter.Close();

			writer.WriteStartElement(Saml20Constants.Elements.EncryptedAssertion, Saml20Constants.ASSERTION);
			encryptedElement.WriteTo(writer);
			writer.WriteEndElement();
		}
	}
}
