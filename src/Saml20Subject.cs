using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Principal;
using System.Xml;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Represents a Saml20 Subject.
    /// </summary>
    public class Saml20Subject
    {
        #region Member Variables

        private bool isReadOnly;
        private IIdentity primaryIdentity;
        private List<ClaimSet> subjectKeyClaimSet;
        private readonly ImmutableCollection<Saml20SubjectConfirmation> subjectConfirmations =
            new ImmutableCollection<Saml20SubjectConfirmation>();

        #endregion Member Variables

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20Subject"/> class.
        /// </summary>
        public Saml20Subject()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20Subject"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="serializer">The serializer.</param>
        /// <param name="keyInfoSerializer">The key info serializer.</param>
        /// <param name="outOfBandTokenResolver">The out of band token resolver.</param>
        public Saml20Subject(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver)
        {
            ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets the subject confirmations.
        /// </summary>
        /// <value>The subject confirmations.</value>
        public IList<Saml20SubjectConfirmation> SubjectConfirmations
        {
            get { return subjectConfirmations; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Extracts the subject key claim set.
        /// </summary>
        /// <param name="assertion">The assertion.</param>
        /// <param name="authenticator">The authenticator.</param>
        /// <returns>A list of ClaimSets.</returns>
        public virtual List<ClaimSet> ExtractSubjectKeyClaimSet(Saml20Assertion assertion, Saml20SecurityTokenAuthenticator authenticator)
        {
            if (subjectKeyClaimSet == null)
            {
                subjectKeyClaimSet = new List<ClaimSet>();

                foreach (Saml20SubjectConfirmation subjectConfirmation in subjectConfirmations)
                {
                    if (subjectConfirmation.SubjectConfirmationData != null)
                    {
                        foreach (SecurityKeyIdentifier ski in subjectConfirmation.SubjectConfirmationData.KeyInfos)
                        {
                            ClaimSet cs = authenticator.ResolveClaimSet(assertion, ski);
                            if (cs != null)
                            {
                                subjectKeyClaimSet.Add(cs);
                            }
                        }
                    }
                }

                Claim claimMatched = null;

                // Takes the first Identity-right claim across all claim sets in confirmation
                // order. Its resource text becomes the identity name, and this class's name
                // becomes the authentication type.
                foreach (ClaimSet claimSet in subjectKeyClaimSet)
                {
                    foreach (Claim claim in claimSet.FindClaims(null, Rights.Identity))
                    {
                        claimMatched = claim;
                        break;
                    }

                    if (claimMatched != null)
                    {
                        break;
                    }
                }

                if (claimMatched != null)
                {
                    primaryIdentity = new GenericIdentity(claimMatched.Resource.ToString(), GetType().Name);
                }
                else
                {
                    // With no identity claim, PrimaryIdentity stays null even though key claim
                    // sets may exist.
                    primaryIdentity = null;
                }
            }

            return subjectKeyClaimSet;
        }

        internal IIdentity PrimaryIdentity
        {
            get { return primaryIdentity; }
        }

        /// <summary>
        /// Make the object immutable.
        /// </summary>
        public void MakeReadOnly()
        {
            if (!isReadOnly)
            {
                // Children are frozen before the collection itself. Once the collection is
                // read-only, no confirmation can be added or removed.
                for (int i = 0; i < subjectConfirmations.Count; i++)
                {
                    subjectConfirmations[i].MakeReadOnly();
                }

                subjectConfirmations.MakeReadOnly();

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

            // Taken before ReadStartElement consumes <Subject>; an empty Subject has no end tag.
            reader.MoveToContent();
            bool isEmptyElement = reader.IsEmptyElement;
            reader.ReadStartElement(Schema.Saml20Constants.Elements.Subject, Schema.Saml20Constants.Namespaces.Saml20Assertion);

            if (isEmptyElement)
            {
                return;
            }

            // The identifier that may come first (BaseID, NameID or EncryptedID) is not kept by
            // this class and is passed over. Only consecutive SubjectConfirmation children are
            // read after it; any other child stops the loop and then makes ReadEndElement throw.
            if (reader.IsStartElement() && !reader.IsStartElement(Schema.Saml20Constants.Elements.SubjectConfirmation, Schema.Saml20Constants.Namespaces.Saml20Assertion))
            {
                reader.Skip();
            }

            while (reader.IsStartElement(Schema.Saml20Constants.Elements.SubjectConfirmation, Schema.Saml20Constants.Namespaces.Saml20Assertion))
            {
                Saml20SubjectConfirmation subjectConfirmation = serializer.LoadSubjectConfirmation(reader, keyInfoSerializer, outOfBandTokenResolver);

                if (subjectConfirmation != null)
                    subjectConfirmations.Add(subjectConfirmation);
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
            if (writer == null)
                throw new ArgumentNullException("writer");

            writer.WriteStartElement(Schema.Saml20Constants.Elements.Subject, Schema.Saml20Constants.Namespaces.Saml20Assertion);

            for (int i = 0; i < subjectConfirmations.Count; i++)
            {
                subjectConfirmations[i].WriteXml(writer, tokenSerializer);
            }

            writer.WriteEndElement();
        }

        #endregion Serialization/Deserialization

        #endregion Methods
    }
}
