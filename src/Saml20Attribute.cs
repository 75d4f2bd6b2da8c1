using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Claims;
using System.Xml;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// To support standard and private extensions to the basic Attribute data model, 
    /// SAML defines the XML type AttributeType. A generic schema (non-normative) for 
    /// such attributes is defined to aid implementors in defining and using their own 
    /// extensions to the basic Attribute type.
    /// </summary>
    public class Saml20Attribute
    {
        /// <summary>
        /// Set by ReadXml or the Name setter; ReadXml writes these fields directly, so the
        /// read-only flag does not stop a later ReadXml from overwriting them.
        /// </summary>
        private   string name;             
        private   string nameFormat;       
        private   string friendlyName;     
        private   bool isReadOnly;
        /// <summary>
        /// Values are kept in document order; MakeReadOnly freezes this collection along with the
        /// scalar properties.
        /// </summary>
        private readonly ImmutableCollection<string> attributeValues = new ImmutableCollection<string>();
        
       
        /// <summary>
        /// The default constructor.
        /// </summary>
        public Saml20Attribute()
        {            
        }
     
        /// <summary>
        /// The constructor, for specifying the attribute XML reader to parse.
        /// </summary>
        /// <param name="reader">Reads attribute values from a large XML sorce.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public Saml20Attribute(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            // Throws SecurityTokenException if the element has no Name or no AttributeValue child,
            // so a constructed instance always holds a name and at least one value.
            ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);    
        }

        /// <summary>
        /// The name of the SAML attribute.
        /// </summary>
        public string Name
        {
            get
            {                
                return name;
            }
            set
            {
                // Once MakeReadOnly has run, every setter throws rather than changing the
                // attribute.
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }

                // Null and empty are both rejected, which keeps the name rule that
                // CheckObjectValidity and ReadXml enforce.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("value");
                }
                name = value;
            }
        }
        
        /// <summary>
        /// The name format of the SAML attribute.
        /// </summary>
        public string NameFormat
        {
            get
            {                
                return nameFormat;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }
                nameFormat = value;
            }
        }
        
        /// <summary>
        /// The friendly name string for the SAML attribute.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                return friendlyName;
            }
            set
            {
                if (isReadOnly)
                {
                    throw new InvalidOperationException("The object is read-only.");
                }
                friendlyName = value;
            }
        }

        /// <summary>
        /// The attribute values - namely the claims, identified by the unique name of attribute.
        /// </summary>
        public IList<string> AttributeValues
        {
            get
            {
                // The live collection is returned, so callers add values through it until
                // MakeReadOnly freezes it.
                return attributeValues;
            }
        }

        /// <summary>
        /// Governs the validity of the SAML attribute object.
        /// </summary>
        void CheckObjectValidity()
        {
            if (string.IsNullOrEmpty(this.name))
            {
                throw new InvalidOperationException("saml:Attribute requires a name to be specified.");
            }
        }

        /// <summary>
        /// Makes the current instance of SAML attribute read-only.
        /// </summary>
        public void MakeReadOnly()
        {
            // Guarded so repeated calls are harmless and the collection is frozen only once.
            if (!isReadOnly)
            {
                attributeValues.MakeReadOnly();
                isReadOnly = true;
            }
        }

        /// <summary>
        /// Adds the claim to the claimset. 
        /// </summary>
        /// <param name="claimList">The list of claim to which new claims will be addded.</param>
        public virtual void AddClaimsToList(List<Claim> claimList)
        {
            if (claimList == null)
            {
                throw new ArgumentNullException("claimList");
            }
            
            string attributeName;
            
            // The claim type joins format and name with a slash, e.g. format "urn:f" and name
            // "role" give "urn:f/role"; with no format the bare name is the claim type.
            if (!string.IsNullOrEmpty(nameFormat))
            {
                attributeName = string.Format("{0}/{1}", nameFormat, name);               
            }
            else
            {
                attributeName = name;
            }

            // One PossessProperty claim per value, all with the same claim type; an attribute with
            // no values adds nothing.
            foreach (string attributeValue in attributeValues)
            {
                claimList.Add(new Claim(attributeName, attributeValue, Rights.PossessProperty));
            }
        }
       
        /// <summary>
        /// Reads the XML contents and De-Serializes the contents to object.
        /// </summary>
        /// <param name="reader">Reads the attribute statement contents.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Skips whitespace and comments so GetAttribute reads from the Attribute element
            // itself.
            reader.MoveToContent();
            
            #region Reading Attributes beloning to <saml:Attribute> element.
            
            //Required attribute: Name.
            this.name = reader.GetAttribute("Name");
            if (string.IsNullOrEmpty(this.name))
            {
                throw new SecurityTokenException("<saml:Attribute> element does not have a valid 'Name' attribute.");
            }
            
            //Optional attributes: NameFormat and FriendlyName.
            this.nameFormat = reader.GetAttribute("NameFormat");
            this.friendlyName = reader.GetAttribute("FriendlyName");
            #endregion

            #region Read the <saml:AttributeValue> elements.
            // Steps past the Attribute start tag to its first child.
            reader.Read();
            while (reader.IsStartElement())
            {
                // Only AttributeValue children in the SAML 2.0 assertion namespace are accepted;
                // any other child element aborts the read.
                if (reader.IsStartElement("AttributeValue", "urn:oasis:names:tc:SAML:2.0:assertion"))
                {
                    // ReadString keeps only the text content, so a value with element content is
                    // not kept whole. An empty AttributeValue has no end tag and is passed with Read.
                    bool isEmptyValue = reader.IsEmptyElement;
                    attributeValues.Add(reader.ReadString());
                    if (isEmptyValue)
                    {
                        reader.Read();
                    }
                    else
                    {
                        reader.ReadEndElement();
                    }
                }
                else
                {
                    throw new SecurityTokenException("<saml:Attribute> has unrecognized child elements.");
                }
            }

            //For a SAML attribute to be valid, atleast one attribute value is required.
            if (this.attributeValues == null || this.attributeValues.Count == 0)
            {
                throw new SecurityTokenException("<saml:Attribute> elment requires at least one <saml:AttributeValue> specified as the child element.");
            }
            // Consumes the closing Attribute tag, leaving the reader on the next sibling for the
            // caller.
            reader.ReadEndElement();
            #endregion
        }

        /// <summary>
        /// Writes the attribute statement to the XML stream.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
        {
            // Validity is checked before anything is written, so a nameless attribute never
            // produces a partial element.
            CheckObjectValidity();
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartElement("Attribute", "urn:oasis:names:tc:SAML:2.0:assertion");
            
            #region Write SAML <Attribute> element attributes.
            
            //Required Attribute - name.
            writer.WriteAttributeString("Name", name);

            //Optional Attributes - Format and friendly name.
            if (!string.IsNullOrEmpty(nameFormat))
            {
                writer.WriteAttributeString("NameFormat", nameFormat);
            }

            // Empty optional values are left out rather than written as empty attributes.
            if (!string.IsNullOrEmpty(friendlyName))
            {
                writer.WriteAttributeString("FriendlyName", friendlyName);
            }
            #endregion

            #region Write SAML <AttributeValue> element.
            for (int counter = 0; counter < attributeValues.Count; counter++)
            {
                writer.WriteElementString("AttributeValue", "urn:oasis:names:tc:SAML:2.0:assertion", attributeValues[counter]);
            }
            #endregion
            writer.WriteEndElement();
        }
    }
}
