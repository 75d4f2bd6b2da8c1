/*
 * Saml20Advice holds the children of a saml:Advice element in four lists: plain assertions,
 * encrypted assertions, assertion ID references and assertion URI references. ReadXml fills them
 * from XML, passing assertion and encrypted assertion elements to the Saml20Serializer, and
 * rejects an element that mixes kinds. WriteXml first requires at least one list to have entries,
 * then writes only the first non-empty list, in that order. MakeReadOnly calls MakeReadOnly on all
 * four lists and then sets the flag.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Xml;

namespace MinoTia.Security.Saml20{
    /// <summary>
    /// Represents a Saml2.0 Advice.
    /// </summary>
    public class Saml20Advice {
        private bool isReadOnly;

        /// <summary>
        /// ReadXml keeps at most one of these lists non-empty. Callers can fill more than one
        /// through the public IList properties, but WriteXml then writes only the first non-empty
        /// list.
        /// </summary>
        private readonly ImmutableCollection<Saml20Assertion> assertionList = new ImmutableCollection<Saml20Assertion>();
        private readonly ImmutableCollection<string> assertionIDRefList = new ImmutableCollection<string>();
        private readonly ImmutableCollection<Uri> assertionURIRefList = new ImmutableCollection<Uri>();
        private readonly ImmutableCollection<Saml20EncryptedAssertion> encryptedAssertionList = new ImmutableCollection<Saml20EncryptedAssertion>();
        /// <summary>
        /// Creates an instance of Saml20Advice
        /// </summary>
        public Saml20Advice() { }
        /// <summary>
        /// Creates an instance of Saml20Advice from the specified XmlReader.
        /// </summary>
        public Saml20Advice(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            // The reader must already be at the saml:Advice start element, because ReadXml starts
            // reading from there straight away; its exceptions reach the caller unchanged.
            this.ReadXml(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }
        /// <summary>
        /// Gets the list of Saml20Assertions.
        /// </summary>
        public IList<Saml20Assertion> Assertions {
            // Returns the stored collection itself, so entries added here go into the same list
            // that MakeReadOnly later locks.
            get { return this.assertionList; }
        }
        /// <summary>
        /// Gets the list of Saml20Assertion's externally referenced by ID.
        /// </summary>
        public IList<string> AssertionIDRefs {
            get { return this.assertionIDRefList; }
        }
        /// <summary>
        /// Gets the list of Saml20Assertion's externally referenced by Uri.
        /// </summary>
        public IList<Uri> AssertionURIRefs {
            get { return this.assertionURIRefList; }
        }
        /// <summary>
        /// Checks the state of the object.
        /// </summary>
        /// <remarks>The object is expected to have at least one of the available members specified.</remarks>
        /// <exception cref="InvalidOperationException">If none of the available members are specified.</exception>
        private void CheckObjectValidity() {
            // A newly constructed advice with nothing added fails here, so WriteXml throws before
            // writing anything.
            if (this.assertionList.Count == 0 && this.assertionIDRefList.Count == 0
                && this.assertionURIRefList.Count == 0 && this.encryptedAssertionList.Count == 0) {
                throw new InvalidOperationException("saml:Advice requires at least one of the following types specified. Assertion, EncryptedAssertion, AssertionIDRef and AssertionURIRef.");
            }
        }
        /// <summary>
        /// Makes a read-only copy of Saml20Advice.
        /// </summary>
        public void MakeReadOnly(){
            // The flag makes repeat calls no-ops; it is set only after all four lists have been
            // locked.
            if (!this.isReadOnly){
                this.assertionList.MakeReadOnly();
                this.assertionIDRefList.MakeReadOnly();
                this.assertionURIRefList.MakeReadOnly();
                this.encryptedAssertionList.MakeReadOnly();
                this.isReadOnly = true;
            }
        }
        /// <summary>
        /// Reads the Saml20Avice from the specified XmlReader.
        /// </summary>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }
            if (serializer == null) {
                throw new ArgumentNullException("serializer");
            }
            // For an empty <saml:Advice/> the reader just moves past it and all lists stay empty.
            // Such an advice reads without error, but writing it back fails in
            // CheckObjectValidity.
            if (reader.IsEmptyElement) {
                reader.MoveToContent();
                reader.Read();
                return;
            }
            // This steps past the Advice start tag. The loop runs while the next node is a start
            // element, so each branch has to move the reader past its own child element.
            reader.Read();
            while (reader.IsStartElement()) {
                if (reader.IsStartElement(Saml20Constants.Elements.Assertion, Saml20Constants.Assertion)) {
                    // Repeats of one kind are allowed, but kinds cannot mix. For example, an
                    // AssertionIDRef followed by an Assertion throws here.
                    if (this.encryptedAssertionList.Count != 0 || this.assertionIDRefList.Count != 0
                     || this.assertionURIRefList.Count != 0) {
                        throw new SecurityTokenException("saml:Advice has more than one element type as the child element.");
                    }
                    this.assertionList.Add(serializer.LoadAssertion(reader, keyInfoSerializer, outOfBandTokenResolver));
                }
                else if (reader.IsStartElement(Saml20Constants.Elements.EncryptedAssertion, Saml20Constants.Assertion)) {
                    if (this.assertionList.Count != 0 || this.assertionIDRefList.Count != 0
                     || this.assertionURIRefList.Count != 0) {
                        throw new SecurityTokenException("saml:Advice has more than one element type as the child element.");
                    }
                    this.encryptedAssertionList.Add(serializer.LoadEncryptedAssertion(reader, keyInfoSerializer, outOfBandTokenResolver));
                }
                else if (reader.IsStartElement(Saml20Constants.Elements.AssertionIDRef, Saml20Constants.Assertion)) {
                    if (this.assertionList.Count != 0 || this.encryptedAssertionList.Count != 0
                     || this.assertionURIRefList.Count != 0) {
                        throw new SecurityTokenException("saml:Advice has more than one element type as the child element.");
                    }
                    this.assertionIDRefList.Add(reader.ReadElementString());
                }
                else if (reader.IsStartElement(Saml20Constants.Elements.AssertionURIRef, Saml20Constants.Assertion)) {
                    if (this.assertionIDRefList.Count != 0 || this.encryptedAssertionList.Count != 0
                     || this.assertionList.Count != 0) {
                        throw new SecurityTokenException("saml:Advice has more than one element type as the child element.");
                    }
                    // Uri(string) throws UriFormatException for relative or malformed text, so
                    // such a reference stops the whole read.
                    this.assertionURIRefList.Add(new Uri(reader.ReadElementString()));
                }
                else {
                    // Unknown children are rejected rather than skipped.
                    throw new SecurityTokenException("Unknown child element inside saml:Advice element.");
                }
            }


            // Consumes the closing Advice tag, which leaves the reader on the element that follows
            // it.
            reader.ReadEndElement();
        }
        /// <summary>
        /// Writes the Saml20Advice to the specified XmlWriter.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer) {
            // Validity is checked before the null check on writer, so an empty advice throws
            // InvalidOperationException even when writer is null.
            this.CheckObjectValidity();
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }
            writer.WriteStartElement(Saml20Constants.Elements.Advice, Saml20Constants.Assertion);

            if (this.assertionList.Count > 0) {
                for (int i = 0; i < this.assertionList.Count; i++) {
                    // Saml20Assertion.WriteTo replays cached content for assertions that were
                    // read. A newly built assertion needs SigningCredentials, otherwise the write
                    // fails partway through the Advice element.
                    this.assertionList[i].WriteTo(writer, tokenSerializer);
                }
            }
            else if (this.encryptedAssertionList.Count > 0) {
                for (int i = 0; i < this.encryptedAssertionList.Count; i++) {
                    this.encryptedAssertionList[i].WriteXml(writer, tokenSerializer);
                }
            }
            else if (this.assertionIDRefList.Count > 0) {
                for (int i = 0; i < this.assertionIDRefList.Count; i++) {
                    writer.WriteStartElement(Saml20Constants.Elements.AssertionIDRef, Saml20Constants.Assertion);
                    writer.WriteString(this.assertionIDRefList[i]);
                    writer.WriteEndElement();
                }
            }
            else if (this.assertionURIRefList.Count > 0) {
                for (int i = 0; i < this.assertionURIRefList.Count; i++) {
                    writer.WriteStartElement(Saml20Constants.Elements.AssertionURIRef, Saml20Constants.Assertion);
                    // AbsoluteUri writes the normalized form, such as a lowercased scheme and host
                    // and a slash added to an empty path, so the output text can differ from the
                    // text that was read.
                    writer.WriteString(this.assertionURIRefList[i].AbsoluteUri);
                    writer.WriteEndElement();
                }
            }

            writer.WriteEndElement();
        }
    }
}
