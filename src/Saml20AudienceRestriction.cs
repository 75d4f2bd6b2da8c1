using System;
using System.Collections.Generic;
using System.Xml;
using System.IdentityModel.Selectors;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// The <Audience> element specifies the URI of an intended consumer of the SAML 
    /// assertion. An  audience is identified by a URI reference. In the absence of an
    /// audience restriction element, any party may use the assertion.
    /// </summary>
    public class Saml20AudienceRestriction : Saml20Condition
    {
        bool isReadOnly;
        readonly ImmutableCollection<Uri> audiences = new ImmutableCollection<Uri>();
        
        public Saml20AudienceRestriction( IEnumerable<Uri> audiences )
        {
            if (audiences == null)
            {
                throw new ArgumentNullException("audiences");
            }

            foreach (Uri audience in audiences)
            {
                this.audiences.Add( audience );
            }

            // Rejects an empty sequence, so an instance built this way always holds at least one
            // audience.
            if (this.audiences.Count == 0)
            {
                throw new ArgumentException("audiences");
            }
        }

        /// <summary>
        /// Creates the audience restriction from the saml:AudienceRestriction element at the reader.
        /// </summary>
        public Saml20AudienceRestriction(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }

        /// <summary>
        /// A list of the audiences for the audience restriction condition.
        /// </summary>
        public IList<Uri> Audiences
        {
            get
            {
                return audiences;
            }            
        }
        
        /// <summary>
        /// Governs the validity of the saml:AudienceRestriction.
        /// </summary>
        void CheckObjectValidity()
        {
            if (audiences.Count == 0)
            {
                throw new InvalidOperationException("saml:AudienceRestriction should have at least one Audience element.");
            }
        }
        
        /// <summary>
        /// Makes the current instance of saml:AudienceRestriction read-only.
        /// </summary>
        public override void MakeReadOnly()
        {
            if (!isReadOnly)
            {
                audiences.MakeReadOnly();
                isReadOnly = true;
            }
        }

        /// <summary>
        /// Deserializes the XML stream to a saml:AudienceRestriction condition.
        /// </summary>
        /// <param name="reader">Reads from audience restriction condition.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public override void ReadXml(XmlReader reader, Saml20Serializer serializer, 
            SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
            {
                throw new ArgumentException("reader");
            }

            // Throws XmlException unless the reader is on an AudienceRestriction start tag in the
            // SAML 2.0 assertion namespace.
            reader.ReadStartElement("AudienceRestriction", "urn:oasis:names:tc:SAML:2.0:assertion");
            reader.MoveToContent();
            
            if (reader.IsStartElement())
            {
                // The loop stops at the first child that is not Audience; that child then makes
                // the closing ReadEndElement throw.
                while (reader.IsStartElement("Audience", "urn:oasis:names:tc:SAML:2.0:assertion"))
                {
                    string audience = reader.ReadString(); // Read the contents of the audience element.
                    
                    if (string.IsNullOrEmpty(audience))
                    {
                        throw new SecurityTokenException("<saml:Audience> element cannot specify a null or empty string for audience.");
                    }
                    
                    // The Uri constructor throws UriFormatException on text that is not a URI;
                    // relative text is also rejected.
                    this.audiences.Add( new Uri( audience ) );
                    reader.MoveToContent();
                    // Consumes the Audience end tag so the loop can test the next sibling.
                    reader.ReadEndElement();
                }
            }

            // Keeps the rule that a restriction names at least one audience.
            if (audiences.Count == 0)
            {
                throw new SecurityTokenException("<saml:AudienceRestriction> element should have atleast one valid <saml:Audience> element.");
            }

            reader.MoveToContent();
            reader.ReadEndElement();
        }

        /// <summary>
        /// Serializes the saml:AudienceRestriction object to the XML stream.
        /// </summary>
        /// <param name="writer">The XML object to be written to.</param>
        public override void WriteXml( XmlWriter writer, SecurityTokenSerializer tokenSerializer )
        {
            CheckObjectValidity();
            if (writer == null)
            {
                throw new ArgumentNullException( "writer" );
            }
            writer.WriteStartElement( "AudienceRestriction", "urn:oasis:names:tc:SAML:2.0:assertion" );
            for (int counter = 0; counter < audiences.Count; counter++)
            {
                // Writes Uri.ToString(), which can differ in escaping from the text that was read
                // in.
                writer.WriteElementString("Audience", "urn:oasis:names:tc:SAML:2.0:assertion", audiences[counter].ToString());
            }
            writer.WriteEndElement();
        }
    }
}
