using System;
using System.IdentityModel.Selectors;
using System.Xml;


namespace MinoTia.Security.Saml20 {
    /// <summary>
    /// Represents a SAML Action.
    /// </summary>
    public class Saml20Action {
        /// <summary>
        /// After the parameterless constructor, name and ns stay null, and WriteXml throws until
        /// both are set.
        /// </summary>
        private string name;
        private string ns;
        private bool isReadOnly;
        /// <summary>
        /// Creates an instance of Saml20Action.
        /// </summary>
        public Saml20Action() { }
        /// <summary>
        /// Creates an instance of Saml20Action with the specified name and namespace
        /// </summary>
        public Saml20Action(string name, string ns) {
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("Argument 'name' cannot be null or empty.");
            }
            if (string.IsNullOrEmpty(ns)) {
                throw new ArgumentException("Argument 'ns' cannot be null or empty.");
            }
            this.name = name;
            this.ns = ns;
        }
        /// <summary>
        /// Creates an instance of Saml20Action from the specified XmlReader.
        /// </summary>
        public Saml20Action(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            this.ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }
        /// <summary>
        /// Gets the ActionName
        /// </summary>
        public string Name {
            get { return this.name; }
            set {
                // Setters refuse changes once MakeReadOnly has run, but ReadXml still assigns the
                // fields directly.
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                if (string.IsNullOrEmpty(value)) {
                    throw new ArgumentException("Action name cannot be null or empty.");
                }
                this.name = value;
            }
        }
        /// <summary>
        /// Gets the ActionNamespace
        /// </summary>
        public string Namespace {
            get { return this.ns; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                if (string.IsNullOrEmpty(value)) {
                    throw new ArgumentException("Action namespace cannot be null or empty.");
                }
                this.ns = value;
            }
        }
        /// <summary>
        /// Checks the validity of the state of the object.
        /// </summary>
        private void CheckObjectValidity() {
            if (string.IsNullOrEmpty(this.ns) || string.IsNullOrEmpty(this.name)) {
                throw new InvalidOperationException("saml:Action should have both name and namespace specified.");
            }
        }
        /// <summary>
        /// Creates an read-only copy of the Action.
        /// </summary>
        public void MakeReadOnly() {
            if (!this.isReadOnly) {
                this.isReadOnly = true;
            }
        }
        /// <summary>
        /// Reads the object from the XmlReader in XML infoset.
        /// </summary>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }

            // The attribute is read before MoveToContent, so the reader must already be on the
            // saml:Action start tag.
            this.ns = reader.GetAttribute("Namespace");
            if (string.IsNullOrEmpty(this.ns)) {
                throw new SecurityTokenException("<saml:Action> element requires a valid 'Namespace' attribute.");
            }

            reader.MoveToContent();
            // The element text becomes the action name. It is not checked for emptiness here, so
            // an empty name only fails later in WriteXml.
            this.name = reader.ReadString();
            reader.ReadEndElement();
        }
        /// <summary>
        /// Writes the object the XmlWriter.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer) {
            // State is checked before the writer argument, so an incomplete action throws
            // InvalidOperationException even when writer is null.
            this.CheckObjectValidity();
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }

            writer.WriteStartElement(Saml20Constants.Elements.Action, Saml20Constants.Assertion);
            writer.WriteAttributeString(Saml20Constants.Attributes.Namespace, this.ns);
            writer.WriteString(this.name);
            writer.WriteEndElement();
        }
    }
}
