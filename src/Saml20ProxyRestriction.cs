namespace MinoTia.Security.Saml20
{
    using System;
    using System.Xml;
    using System.Security.Principal;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Selectors;
    using System.ServiceModel.Security.Tokens;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>
    /// Represents the restriction on intermediary parties of a <see cref="Saml20Subject"/> with a bearer notification.
    /// <code>
    /// &lt;complexType name="ProxyRestrictionType">
    /// &lt;sequence>
    /// &lt;element ref="saml:Audience" minOccurs="0" maxOccurs="unbounded"/>
    /// &lt;/sequence>
    /// &lt;attribute name="Count" type="nonNegativeInteger" use="optional"/>
    /// </code>
    /// </summary>
    public class Saml20ProxyRestriction : Saml20Condition
    {
        private int count;
        /// <summary>
        /// Set once Count is given, by the setter or by a Count attribute, so that a count of zero
        /// is written and told apart from no count.
        /// </summary>
        private bool isCountSet;
        /// <summary>
        /// Shared with callers through Audiences; MakeReadOnly freezes this list together with
        /// Count.
        /// </summary>
        private readonly ImmutableCollection<Uri> audiences = new ImmutableCollection<Uri>();
        private bool isReadOnly;

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20ProxyRestriction"/> class.
        /// </summary>
        public Saml20ProxyRestriction()
        { }


        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get
            {
                return this.count;
            }
            set
            {
                if (this.isReadOnly)
                {
                    throw new InvalidOperationException("Object is Read-Only");
                }

                this.count = value;
                this.isCountSet = true;
            }
        }

        /// <summary>
        /// Gets the audiences.
        /// </summary>
        /// <value>The audiences.</value>
        public IList<Uri> Audiences
        {
            get { return this.audiences; }
        }

        /// <summary>
        /// Makes this token readonly.
        /// <para>
        /// A ready only token cannot be modified, more specifically an exception
        /// is always thrown when attempting to set any values.
        /// </para>
        /// </summary>
        public override void MakeReadOnly()
        {
            // Idempotent; once set, the flag is never cleared.
            if (!this.isReadOnly)
            {
                this.audiences.MakeReadOnly();
                this.isReadOnly = true;
            }
        }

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

            // Count
            reader.MoveToContent();
            // Count must be read before the start element is consumed, while the reader still sits
            // on ProxyRestriction's attributes. Non-numeric or out-of-range text throws from
            // Convert.ToInt32.
            string countAttribute = reader.GetAttribute("Count");
            if (!string.IsNullOrEmpty(countAttribute))
            {
                // A missing or empty Count leaves the previous value, zero for a new instance.
                this.count = Convert.ToInt32(countAttribute);
                this.isCountSet = true;
            }

            // Empty element
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // <element ref="saml:ProxyRestrcition">
            reader.ReadStartElement("ProxyRestriction", "urn:oasis:names:tc:SAML:2.0:assertion");

            // Audiences
            if (reader.IsStartElement())
            {
                // Only consecutive Audience children are read; the first other element stops the
                // loop and ReadEndElement then fails on it.
                while (reader.IsStartElement("Audience", "urn:oasis:names:tc:SAML:2.0:assertion"))
                {
                    string audience = reader.ReadString();
                    if (string.IsNullOrEmpty(audience))
                    {
                        throw new SecurityTokenException("<saml:Audience> element cannot specify a null or empty string for audience.");
                    }

                    // Malformed or relative audience text throws UriFormatException from the Uri
                    // constructor.
                    this.audiences.Add(new Uri(audience));
                    reader.MoveToContent();

                    // <element ref="saml:Audience">
                    reader.ReadEndElement();
                }
            }

            reader.MoveToContent();

            // </element ref="saml:ProxyRestriction">
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the Xml.
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        public override void WriteXml(XmlWriter writer, SecurityTokenSerializer serializer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // <element ref="saml:ProxyRestriction">
            writer.WriteStartElement("ProxyRestriction", "urn:oasis:names:tc:SAML:2.0:assertion");

            // Count
            if (this.isCountSet)
            {
                writer.WriteAttributeString("Count", this.count.ToString());
            }

            // Audiences
            for (int i = 0; i < this.audiences.Count; i++)
            {
                // <element ref="saml:Audience">
                writer.WriteElementString("Audience", "urn:oasis:names:tc:SAML:2.0:assertion", this.audiences[i].ToString());
            }

            // </element ref="saml:ProxyRestriction">
            writer.WriteEndElement();
        }
    }
}
