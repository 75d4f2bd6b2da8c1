using System;
using System.Xml;
using System.IdentityModel.Selectors;
using System.IdentityModel.Policy;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.Security.Principal;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// The SAML attribute statement asserts that the subject is associated with the 
    /// supplied attributes. If required, a consumer can perform decryption operations 
    /// on encrypted attributes. 
    /// 
    /// XML Schema definition - namespace declarations omitted.
    /// 
    /// 
    ///  <xs:complexType name="AttributeStatementType">
    ///    <xs:complexContent>
    ///       <xs:extension base="saml:StatementAbstractType">
    ///          <xs:choice maxOccurs="unbounded">
    ///             <xs:element ref="saml:Attribute"/>
    ///             <xs:element ref="saml:EncryptedAttribute"/>
    ///          </xs:choice>
    ///       </xs:extension>
    ///    </xs:complexContent>
    /// </xs:complexType>
    /// </summary>
    public class Saml20AttributeStatement : Saml20Statement
    {
        bool isReadOnly;
        readonly ImmutableCollection<Saml20Attribute> attributes = new ImmutableCollection<Saml20Attribute>();
        readonly ImmutableCollection<Saml20EncryptedAttribute> encryptedAttributes = new ImmutableCollection<Saml20EncryptedAttribute>();
        
        /// <summary>
        /// Default contsructor, will create a new AttributeStatement instance.
        /// </summary>
        public Saml20AttributeStatement()
        {
        }

        /// <summary>
        /// Constructs the AttributeStatement from the XML contents supplied.
        /// </summary>
        /// <param name="reader">Attribute statement contents.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public Saml20AttributeStatement(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            ReadXml( reader, serializer, keyInfoSerializer, outOfBandTokenResolver );
        }

        /// <summary>
        /// Makes the currnet attribute statement read-only.
        /// </summary>
        public override void MakeReadOnly()
        {
            if (!isReadOnly)
            {
                foreach (Saml20Attribute attribute in attributes)
                {
                    attribute.MakeReadOnly();
                }
                attributes.MakeReadOnly();
                foreach (Saml20EncryptedAttribute encryptedAttribute in encryptedAttributes)
                {
                    encryptedAttribute.Attribute.MakeReadOnly();
                }
                encryptedAttributes.MakeReadOnly();
                isReadOnly = true;
            }
        }

        /// <summary>
        /// The SAML attributes in the attribute statement.
        /// </summary>
        public IList<Saml20Attribute> Attributes
        {
            get
            {
                return attributes;
            }
        }

       /// <summary>
       /// The encrypted SAML attributes in the attribute statement.
       /// </summary>
        public IList<Saml20EncryptedAttribute> EncryptedAttributes
        {
            get
            {
                return encryptedAttributes;
            }
        }

        /// <summary>
        /// Create the policy based on attribute statement.
        /// The SAML attributes are added to the authoirzation policy as claimset.
        /// </summary>
        /// <param name="issuer">The issuer of the policy.</param>
        /// <param name="assertion">The assertion containing the statement.</param>
        /// <param name="tokenAuthenticator"></param>
        /// <returns>The authorisation policy.</returns>
        public override IAuthorizationPolicy CreatePolicy(ClaimSet issuer, Saml20Assertion assertion, Saml20SecurityTokenAuthenticator tokenAuthenticator)
        {
            // Add the attributes to a new claimset.
            List<Claim> attributeClaims = new List<Claim>();    
            // Plain attributes are turned into claims first, then the decrypted forms of encrypted
            // attributes, all into one claim set.
            foreach (Saml20Attribute attribute in attributes)
            {
                attribute.AddClaimsToList(attributeClaims);
            }

            // Add encrypted attributes.
            foreach (Saml20EncryptedAttribute encryptedAttribute in encryptedAttributes)
            {
                // Relies on the encrypted attribute exposing its decrypted Attribute; the claims
                // come from that inner attribute.
                encryptedAttribute.Attribute.AddClaimsToList(attributeClaims);
            }
            
            // The subject key claim sets come first, ahead of the attribute claim set.
            return CreateSubjectPolicy(issuer, assertion, tokenAuthenticator, new DefaultClaimSet(attributeClaims));
        }
        
        /// <summary>
        /// Controls the validity of the attribute statement.
        /// </summary>
        void CheckObjectValidity()
        {
            // Mirrors the rules ReadXml enforces, so an empty or a mixed statement is never
            // serialized.
            if (attributes.Count == 0 && encryptedAttributes.Count == 0)
            {
                throw new InvalidOperationException("saml:AttributeStatement should contain at least one attribute.");
            }
            if (attributes.Count > 0 && encryptedAttributes.Count > 0)
            {
                throw new InvalidOperationException("saml:AttributeStatement should not contain both attributes and encrypted attributes.");
            }
        }

        /// <summary>
        /// De-Serializes the XML contents to a SAML attribute statement object.
        /// </summary>
        /// <param name="reader">The XML reader the attribute statement.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public override void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (serializer == null)
            {
                throw new ArgumentNullException("serializer");
            }

            // Moves past the AttributeStatement start tag to the first child.
            reader.Read();
            while (reader.IsStartElement())
            {
                // <Attribute>
                if (reader.IsStartElement("Attribute", "urn:oasis:names:tc:SAML:2.0:assertion"))
                {
                    // Plain and encrypted attributes may not be mixed in one statement; whichever
                    // kind appears first fixes the kind for the rest.
                    if (encryptedAttributes.Count > 0)
                    {
                        throw new SecurityTokenException("<saml:AttributeStatement> has more than one child element type specified.");
                    }

                    // The serializer reads the whole Attribute element, leaving the reader on the
                    // next sibling.
                    attributes.Add(serializer.LoadAttribute(reader, keyInfoSerializer, outOfBandTokenResolver));
                }   // <EncryptedAttribute>
                else if (reader.IsStartElement("EncryptedAttribute", "urn:oasis:names:tc:SAML:2.0:assertion"))
                {
                    if (attributes.Count > 0)
                    {
                        throw new SecurityTokenException("<saml:AttributeStatement> has more than one child element type specified.");
                    }

                    encryptedAttributes.Add(serializer.LoadEncryptedAttribute(reader, keyInfoSerializer, outOfBandTokenResolver));
                }
                else
                {
                    throw new SecurityTokenException("<saml:AttributeStatement> has unrecognized child elements.");
                }
            }

            if (attributes.Count == 0 && encryptedAttributes.Count == 0)
            {
                throw new SecurityTokenException("<saml:AttributeStatement> should have atleast one <saml:Attribute> or <saml:EncryptedAttribte> child element.");
            }

            // Consumes the closing AttributeStatement tag.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Serializes the attribute statement to the XML stream.
        /// </summary>
        public override void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
        {
            CheckObjectValidity();
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            writer.WriteStartElement("AttributeStatement", "urn:oasis:names:tc:SAML:2.0:assertion");
            // Only one kind is written; because CheckObjectValidity and ReadXml never let both be
            // filled, the else branch covers the encrypted case.
            if (attributes.Count > 0)
            {
                for (int counter = 0; counter < attributes.Count; counter++)
                {
                    attributes[counter].WriteXml(writer, tokenSerializer);
                }
            }
            else if (encryptedAttributes.Count > 0)
            {
                for (int counter = 0; counter < encryptedAttributes.Count; counter++)
                {
                    encryptedAttributes[counter].WriteXml(writer, tokenSerializer);
                }
            }
            writer.WriteEndElement();
        }
    }
}
