using System;
using System.Xml;
using System.Text;
using System.IdentityModel.Tokens;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel.Security.Tokens;
using System.ServiceModel.Security;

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
		/// <summary>
		/// Holds the clear assertion; after ReadXml it is the decrypted one, and
		/// encryptionParameters stays null, so WriteXml writes a read instance's EncryptedData
		/// back as it was read.
		/// </summary>
		private Saml20Assertion assertion;
		private EncryptionParameters encryptionParameters;
		private XmlElement encryptedData;

		public Saml20EncryptedAssertion(Saml20Assertion assertion, EncryptionParameters encryptionParameters)
		{
			if (assertion == null)
			{
				throw new ArgumentNullException("assertion");
			}
			if (encryptionParameters == null)
			{
				throw new ArgumentNullException("encryptionParameters");
			}

			this.assertion = assertion;
			this.encryptionParameters = encryptionParameters;
		}

		public Saml20EncryptedAssertion(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
		{
			ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
		}

		public Saml20Assertion Assertion
		{
			get { return this.assertion;}
		}

		public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// <element name="EncryptedAssertion" type="saml:EncryptedElementType"/>
			// <complexType name="EncryptedElementType">
			// <sequence>
			// <element ref="xenc:EncryptedData"/>
			// <element ref="xenc:EncryptedKey" minOccurs="0" maxOccurs="unbounded"/>
			// </sequence>
			// </complexType>

			// advance to the next element
			reader.MoveToContent();
			reader.Read();

			XmlDocument doc = new XmlDocument();
			// Loads the EncryptedData subtree into a document so its KeyInfo can be taken out
			// before EncryptedData.LoadXml parses it.
			doc.Load(reader);
			reader.ReadEndElement();
			this.encryptedData = (XmlElement)doc.DocumentElement.CloneNode(true);

			SecurityKeyIdentifier keyIdentifier	= null; 
			SecurityToken resolvedToken		= null;
			SymmetricSecurityKey symmetricKey		= null;
			
			int index;

			// Only the first ds:KeyInfo child directly under the root is used.
			for (index=0; index<doc.DocumentElement.ChildNodes.Count; index++)
			{
				if (doc.DocumentElement.ChildNodes[index].LocalName==Saml20Constants.SignedXml.Elements.KeyInfo &&
					doc.DocumentElement.ChildNodes[index].NamespaceURI==Saml20Constants.XMLSIG_NAMESPACE)
				{
					// extract key info
					XmlDictionaryReader keyReader = XmlDictionaryReader.CreateTextReader(Encoding.UTF8.GetBytes(doc.DocumentElement.ChildNodes[index].OuterXml), XmlDictionaryReaderQuotas.Max);
					keyIdentifier = Saml20Serializer.ReadSecurityKeyIdentifier(keyReader, keyInfoSerializer);
					resolvedToken = Saml20Serializer.ResolveSecurityToken(keyIdentifier, outOfBandTokenResolver);
					if (resolvedToken != null)
					{
						// The resolved token's first key is cast to a symmetric key; a token whose
						// first key is asymmetric makes this cast throw.
						symmetricKey = (SymmetricSecurityKey) resolvedToken.SecurityKeys[0];
					}
					else
					{
						symmetricKey = (SymmetricSecurityKey) Saml20Serializer.ResolveSecurityKey(keyIdentifier, outOfBandTokenResolver);
					}

					// remove key info
					doc.DocumentElement.RemoveChild(doc.DocumentElement.ChildNodes[index]);

					// close reader before continue
					keyReader.Close();
					
					// we looked for the child elements we were expecting, so we can break the loop	
					break;
				}
			}

			// CRITICAL: Must have decryption key before continue...
			if (symmetricKey == null)
			{
				throw new SecurityTokenException("Unable to get decryption key.");
			}

			// load data
			EncryptedData ed = new EncryptedData();
			ed.LoadXml(doc.DocumentElement);

			// decrypt the data
			EncryptedXml ex = new EncryptedXml();
			// The symmetric algorithm is chosen by the EncryptionMethod in the document, not by
			// configuration.
			SymmetricAlgorithm algorithm = symmetricKey.GetSymmetricAlgorithm(ed.EncryptionMethod.KeyAlgorithm);
			byte[] decryptedData = ex.DecryptData(ed, algorithm);

			// Load assertion from decrypted data
			XmlDictionaryReader decryptedReader = XmlDictionaryReader.CreateTextReader(decryptedData, XmlDictionaryReaderQuotas.Max);
			
			// The decrypted bytes must be a complete serialized assertion element.
			this.assertion = new Saml20Assertion(decryptedReader, serializer, keyInfoSerializer, outOfBandTokenResolver); 
			
			// close reader before continue
			decryptedReader.Close();
		}
	}
}
