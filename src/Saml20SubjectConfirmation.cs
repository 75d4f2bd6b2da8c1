using System;
using System.IdentityModel.Selectors;
using System.Xml;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Represents a Saml20 Subject confirmation.
    /// </summary>
    public class Saml20SubjectConfirmation
    {
        #region Member Variables

        private Uri method;
        private Saml20SubjectConfirmationData subjectConfirmationData;
        private bool isReadOnly;

        #endregion Member Variables

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20SubjectConfirmation"/> class.
        /// </summary>
        /// <param name="method">The method.</param>
        public Saml20SubjectConfirmation(Uri method)
            : this(method, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20SubjectConfirmation"/> class.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="subjectConfirmationData">The subject confirmation data.</param>
        public Saml20SubjectConfirmation(Uri method, Saml20SubjectConfirmationData subjectConfirmationData)
        {
            if (method == null)
                throw new ArgumentNullException("method");

            this.method = method;
            this.subjectConfirmationData = subjectConfirmationData;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20SubjectConfirmation"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="serializer">The serializer.</param>
        /// <param name="keyInfoSerializer">The key info serializer.</param>
        /// <param name="outOfBandTokenResolver">The out of band token resolver.</param>
        public Saml20SubjectConfirmation(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets or sets the method.
        /// </summary>
        /// <value>The method.</value>
        public Uri Method
        {
            get { return method; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                method = value;
            }
        }

        /// <summary>
        /// Gets or sets the subject confirmation data.
        /// </summary>
        /// <value>The subject confirmation data.</value>
        public Saml20SubjectConfirmationData SubjectConfirmationData
        {
            get { return subjectConfirmationData; }
            set
            {
                if (isReadOnly)
                    throw new InvalidOperationException("The Object is ReadOnly.");

                subjectConfirmationData = value;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Method is required when writing. The public constructors already reject null, so this
        /// mainly covers a subclass that changes how the field is set.
        /// </summary>
        private void CheckObjectValidity()
        {
            if (method == null)
            {
                throw new InvalidOperationException("saml:SubjectConfirmation should specify a method.");
            }
        }

        /// <summary>
        /// Make the object immutable.
        /// </summary>
        public void MakeReadOnly()
        {
            // Only the nested data is frozen besides this object's own flag. The Method and data
            // setters check this flag.
            if (!isReadOnly)
            {
                if (subjectConfirmationData != null)
                {
                    subjectConfirmationData.MakeReadOnly();
                }

                isReadOnly = true;
            }
        }

        #region Serialization/Deserialization

        /// <summary>
        /// Reads the XML.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="serializer">The serializer.</param>
        /// <param name="keyInfoSerializer">The key info serializer.</param>
        /// <param name="outOfBandTokenResolver">The out of band token resolver.</param>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            if (serializer == null)
                throw new ArgumentNullException("serializer");

            // The Method attribute is required and must parse as an absolute Uri, or the Uri
            // constructor throws.
            string methodAttribute = reader.GetAttribute(Schema.Saml20Constants.Attributes.Method);
            if (string.IsNullOrEmpty(methodAttribute))
            {
                throw new SecurityTokenException("<saml:SubjectConfirmation> element is missing " +
                    "the required 'Method' attribute.");
            }

            method = new Uri(methodAttribute);

            // An empty SubjectConfirmation has no data and no end tag, so stepping past it is all.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // Moves past the start tag.
            reader.Read();

            if (reader.IsStartElement(Schema.Saml20Constants.Elements.SubjectConfirmationData, Schema.Saml20Constants.Namespaces.Saml20Assertion))
            {
                // Confirmation data is optional and is read at most once. A second data element
                // left at the reader makes ReadEndElement throw.
                subjectConfirmationData = serializer.LoadSubjectConfirmationData(reader, keyInfoSerializer, outOfBandTokenResolver);
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="tokenSerializer">The token serializer.</param>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer)
        {
            CheckObjectValidity();

            if (writer == null)
                throw new ArgumentNullException("writer");

            // The Method is written using Uri.ToString, which can differ from the original
            // attribute text because of escaping.
            writer.WriteStartElement(Schema.Saml20Constants.Elements.SubjectConfirmation, Schema.Saml20Constants.Namespaces.Saml20Assertion);

            writer.WriteAttributeString(Schema.Saml20Constants.Attributes.Method, method.ToString());

            if (subjectConfirmationData != null)
            {
                subjectConfirmationData.WriteXml(writer, tokenSerializer);
            }

            writer.WriteEndElement();
        }

        #endregion Serialization/Deserialization

        #endregion Methods
    }
}
