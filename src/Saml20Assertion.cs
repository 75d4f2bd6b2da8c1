using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.ObjectModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.Xml;


namespace MinoTia.Security.Saml20 {
    /// <summary>
    /// Represents a valid Saml2.0 Assertion.
    /// </summary>
    /// <remarks>This object also provides serialization into xml infoset and create a signed Saml2.0 assertion.</remarks>
    public class Saml20Assertion {
        private string version = "SAML 2.0";
        private string nameQualifier;
        private string spNameQualifier;
        private string issuerFormat;
        private string spProviderID;
        private string issuer;
        /// <summary>
        /// The prefix keeps the ID a valid XML ID, which cannot start with a digit as a bare GUID
        /// may. The signature reference is "#" plus this value.
        /// </summary>
        private string assertionID = string.Concat("SAML_", Guid.NewGuid().ToString());
        private DateTime issueInstant = DateTime.UtcNow;
        private SecurityToken signingToken;
        private SecurityKey signingKey;
        /// <summary>
        /// Holds the exact bytes of an assertion read through ReadFrom. When set, WriteTo replays
        /// them, so later property changes are not written.
        /// </summary>
        private MemoryStream assertionRead;
        private Saml20Subject subject;
        private Saml20Conditions conditions;
        private Saml20Advice advice;
        private readonly ImmutableCollection<Saml20Statement> statements = new ImmutableCollection<Saml20Statement>();
        private SigningCredentials signingCredentials;
        /// <summary>
        /// Built once by MakeReadOnly from the subject confirmation keys, and null until then.
        /// </summary>
        private ReadOnlyCollection<SecurityKey> cryptoList;
        private bool isReadOnly;

        /// <summary>
        /// Creates an instance of Saml20Assertion
        /// </summary>
        public Saml20Assertion() { }
        /// <summary>
        /// Creates an instance of Saml20Assertion from the specified XmlReader.
        /// </summary>
        public Saml20Assertion(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            this.ReadFrom(reader, serializer, keyInfoSerializer, outOfBandTokenResolver);
        }
        /// <summary>
        /// Makes the Saml20Assertion object read-only.
        /// </summary>
        public void MakeReadOnly() {
            if (!this.isReadOnly) {
                foreach (Saml20Statement statement in this.statements) {
                    statement.MakeReadOnly();
                }
                this.statements.MakeReadOnly();
                if (this.advice != null) {
                    this.advice.MakeReadOnly();
                }
                if (this.conditions != null) {
                    this.conditions.MakeReadOnly();
                }
                if (this.subject != null) {
                    this.subject.MakeReadOnly();
                }
                // The key list is a snapshot taken here. Keys added to subject confirmations
                // afterwards are not reflected.
                if (this.cryptoList == null) {
                    this.cryptoList = this.BuildCryptoList();
                }
                this.isReadOnly = true;
            }
        }
        /// <summary>
        /// Gets or sets the issuer name qualifier. Corresponds to /saml:Issuer/@NameQualifier XPath.
        /// </summary>
        public string IssuerNameQualifier {
            get { return this.nameQualifier; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                this.nameQualifier = value;
            }
        }
        /// <summary>
        /// Gets or sets the issuer sp name qualifier. Corresponds to /saml:Issuer/@SPNameQualifier XPath.
        /// </summary>
        public string IssuerSPNameQualifier {
            get { return this.spNameQualifier; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                this.spNameQualifier = value;
            }
        }
        /// <summary>
        /// Gets or sets the issuer name format. Corresponds to /saml:Issuer/@Format XPath.
        /// </summary>
        public string IssuerNameFormat {
            get { return this.issuerFormat; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                this.issuerFormat = value;
            }
        }
        /// <summary>
        /// Gets or sets the issuer's sp provider id. Corresponds to /saml:Issuer/@SPProviderID XPath.
        /// </summary>
        public string IssuerSPProviderID {
            get { return this.spProviderID; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                this.spProviderID = value;
            }
        }
        /// <summary>
        /// Gets or sets the issuer name. Corresponds to /saml:Issuer XPath.
        /// </summary>
        public string Issuer {
            get { return this.issuer; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                if (string.IsNullOrEmpty(value)) {
                    throw new ArgumentException("Issuer cannot be null or empty string.");
                }
                this.issuer = value;
            }
        }
        /// <summary>
        /// Gets or sets the Assertion ID. Corresponds to /saml:Assertion/@ID XPath.
        /// </summary>
        public string AssertionID {
            get { return this.assertionID; }
            set {
                if (string.IsNullOrEmpty(value)) {
                    throw new ArgumentException("assertionID");
                }
                this.assertionID = value;
            }
        }
        /// <summary>
        /// Gets or sets the Saml20Subject object. Corresponds to /saml:Subject XPath.
        /// </summary>
        public Saml20Subject Subject {
            get { return this.subject; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                this.subject = value;
            }
        }
        /// <summary>
        /// Gets the Saml20Conditions object. Corresponds to /saml:Conditions XPath.
        /// </summary>
        public Saml20Conditions Conditions {
            get { return this.conditions; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                this.conditions = value;
            }
        }
        /// <summary>
        /// Gets the Saml20Advice object. Corresponds to /sam:Advice XPath.
        /// </summary>
        public Saml20Advice Advice {
            get { return this.advice; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The object is read-only.");
                }
                if (value == null) {
                    throw new ArgumentNullException("value");
                }
                this.advice = value;
            }
        }
        /// <summary>
        /// Gets the list of Saml20Statements. Corresponds of /saml:Statement XPath.
        /// </summary>
        /// <remarks>The object is expected to have at least one Saml20Statement object.</remarks>
        public IList<Saml20Statement> Statements {
            get { return this.statements; }
        }
        /// <summary>
        /// Gets or sets the signing credentials used to sign assertion.
        /// </summary>
        public SigningCredentials SigningCredentials {
            get { return this.signingCredentials; }
            set {
                if (this.isReadOnly) {
                    throw new InvalidOperationException("The objec is read-only.");
                }
                this.signingCredentials = value;
            }
        }
        internal ReadOnlyCollection<SecurityKey> CryptoList {
            get { return this.cryptoList; }
        }
        internal SecurityToken SigningToken {
            get { return this.signingToken; }
        }
        private ReadOnlyCollection<SecurityKey> BuildCryptoList() {
            List<SecurityKey> securityKeys = new List<SecurityKey>();
            if (this.Subject != null) {
                foreach (Saml20SubjectConfirmation scf in this.Subject.SubjectConfirmations) {
                    if (scf.SubjectConfirmationData == null) {
                        continue;
                    }
                    foreach (SecurityKey sk in scf.SubjectConfirmationData.SecurityKeys) {
                        securityKeys.Add(sk);
                    }
                }
            }
            return securityKeys.AsReadOnly();
        }
        /// <summary>
        /// Checks the state of the object.
        /// </summary>
        /// <remarks>The object is expected to have the Issuer specified.</remarks>
        /// <exception cref="InvalidOperationException">If the Issuer is missing.</exception>
        private void CheckObjectValidity() {
            // Only the issuer is required for writing. The rule of at least one statement is
            // enforced only by ReadXml.
            if (this.Issuer == null) {
                throw new InvalidOperationException("saml:Assertion requires the issuer to be specified.");
            }
        }
        /// <summary>
        /// Reads the Saml20Assertion from the specified XmlReader and validates its signature.
        /// </summary>
        /// <remarks>The stream is cached so that the same content can be written out through <see cref="WriteTo(XmlWriter,SecurityTokenSerializer)"></see> method.</remarks>
        public virtual void ReadFrom(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            // The assertion is buffered so it can be parsed twice: once into an XmlDocument for
            // the signature check, and once by ReadXml for the object model.
            this.assertionRead = new MemoryStream();

            XmlDictionaryWriter assertionWriter = XmlDictionaryWriter.CreateTextWriter(this.assertionRead);
            assertionWriter.WriteNode(reader, false);
            assertionWriter.Flush();

            // Rewind before each consumer, because both read the buffer from the start.
            this.assertionRead.Position = 0;
            XmlDocument assertionDoc = new XmlDocument();
            assertionDoc.Load(this.assertionRead);

            this.assertionRead.Position = 0;
            // ReadXml must run before the signature check, because the reference check below
            // compares against the assertionID it sets.
            XmlDictionaryReader assertionReader = XmlDictionaryReader.CreateTextReader(this.assertionRead.ToArray(), XmlDictionaryReaderQuotas.Max);
            this.ReadXml(assertionReader, serializer, keyInfoSerializer, outOfBandTokenResolver);

            SecurityKeyIdentifier keyIdentifier = null;
            // The signature must be the second child, directly after saml:Issuer. In any other
            // position the assertion is rejected as unsigned.
            XmlNode signature = assertionDoc.DocumentElement.ChildNodes.Count > 1 ? assertionDoc.DocumentElement.ChildNodes[1] : null;
            if (signature == null || signature.LocalName != Saml20Constants.XmlDSig.SignatureName || signature.NamespaceURI != Saml20Constants.XmlDSig.Namespace) {
                throw new SecurityTokenException("<saml:Assertion> does not carry a ds:Signature element.");
            }
            else {
                // With the signature detached, the enveloped-signature transform has nothing left
                // to strip, and the digest covers the same content that was signed.
                assertionDoc.DocumentElement.RemoveChild(signature);

                // KeyInfo is an optional element. It is also possible that the public key is negotiated out of band.
                for (int i = 0; i < signature.ChildNodes.Count; i++) {
                    // Only the first ds:KeyInfo child is used. If none is present, no key is
                    // resolved and the null-key check below throws.
                    if (signature.ChildNodes[i].LocalName == Saml20Constants.XmlDSig.KeyInfoName && signature.ChildNodes[i].NamespaceURI == Saml20Constants.XmlDSig.Namespace) {
                        // KeyInfo lies outside SignedInfo, so removing it after resolving the
                        // token and key does not change what the signature covers.
                        XmlDictionaryReader tokenRefReader = XmlDictionaryReader.CreateTextReader(System.Text.Encoding.UTF8.GetBytes(signature.ChildNodes[i].OuterXml),
                            XmlDictionaryReaderQuotas.Max);
                        keyIdentifier = Saml20Serializer.ReadSecurityKeyIdentifier(tokenRefReader, keyInfoSerializer);
                        this.signingToken = Saml20Serializer.ResolveSecurityToken(keyIdentifier, outOfBandTokenResolver);
                        this.signingKey = Saml20Serializer.ResolveSecurityKey(keyIdentifier, outOfBandTokenResolver);
                        // Dont pass the token reference to SignedXml.
                        signature.RemoveChild(signature.ChildNodes[i]);
                        break;
                    }
                }
            }

            if (this.signingKey == null) {
                throw new SecurityTokenException("Unable to resolve the key for the Signature on SAML.");
            }

            SignedXml signedXml = new SignedXml(assertionDoc);

            signedXml.LoadXml((XmlElement)signature);

            // Exactly one reference is accepted, and it must point at this assertion's own ID. A
            // signature over another element, or over several, is refused.
            if (signedXml.SignedInfo.References.Count != 1
                || ((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + this.assertionID) {
                throw new SecurityTokenException("The Signature on SAML does not reference the assertion.");
            }

            bool isSignatureValid = false;

            // The false argument means verification needs only the public key. A key that is
            // neither asymmetric nor symmetric leaves isSignatureValid false and is rejected.
            if (this.signingKey is AsymmetricSecurityKey) {
                isSignatureValid = signedXml.CheckSignature(((AsymmetricSecurityKey)this.signingKey).GetAsymmetricAlgorithm(signedXml.SignatureMethod, false));
            }
            else if (this.signingKey is SymmetricSecurityKey) {
                isSignatureValid = signedXml.CheckSignature(((SymmetricSecurityKey)this.signingKey).GetKeyedHashAlgorithm(signedXml.SignatureMethod));
            }
            if (!isSignatureValid) {
                throw new SecurityTokenException("Unable to validate the Signature on SAML.");
            }
        }
        /// <summary>
        /// Reads the assertion from the specified XmlReader in XML infoset.
        /// </summary>
        public virtual void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver) {
            if (reader == null) {
                throw new ArgumentNullException("reader");
            }
            if (serializer == null) {
                throw new ArgumentNullException("serializer");
            }

            // The reader must be on the saml:Assertion start tag. Version and ID are required,
            // while IssueInstant keeps the creation time when absent.
            if (!reader.IsStartElement(Saml20Constants.Elements.Assertion, Saml20Constants.Assertion)) {
                throw new ArgumentException("The reader is not at <saml:Assertion> element.");
            }

            this.version = reader.GetAttribute(Saml20Constants.Attributes.Version);
            if (string.IsNullOrEmpty(this.version)) {
                throw new SecurityTokenException(string.Format(CultureInfo.InvariantCulture, "<saml:Assertion> is missing the required {0} attribute.",
                    Saml20Constants.Attributes.Version));
            }
            this.assertionID = reader.GetAttribute(Saml20Constants.Attributes.ID);
            if (string.IsNullOrEmpty(this.assertionID)) {
                throw new SecurityTokenException(string.Format(CultureInfo.InvariantCulture, "<saml:Assertion> is missing the required {0} attribute",
                    Saml20Constants.Attributes.ID));
            }
            string issueInstantString = reader.GetAttribute(Saml20Constants.Attributes.IssueInstant);
            if (!string.IsNullOrEmpty(issueInstantString)) {
                // Only the formats in AcceptedDateTimeFormats parse, and anything else throws
                // FormatException. The result is normalised to UTC.
                this.issueInstant = DateTime.ParseExact(issueInstantString, Saml20Constants.AcceptedDateTimeFormats,
                    DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None).ToUniversalTime();
            }

            reader.Read();

            // saml:Issuer must be the first child, and ReadStartElement throws if it is not.
            reader.MoveToContent();
            this.nameQualifier = reader.GetAttribute(Saml20Constants.Attributes.NameQualifier);
            this.spNameQualifier = reader.GetAttribute(Saml20Constants.Attributes.SPNameQualifier);
            this.spProviderID = reader.GetAttribute(Saml20Constants.Attributes.SPProviderID);
            this.issuerFormat = reader.GetAttribute(Saml20Constants.Attributes.Format);
            reader.ReadStartElement(Saml20Constants.Elements.Issuer, Saml20Constants.Assertion);

            this.issuer = reader.ReadString();
            reader.ReadEndElement(); // saml:Issuer

            // Signature is optional here; it is validated by ReadFrom.
            if (reader.IsStartElement(Saml20Constants.Elements.Signature, Saml20Constants.XmlDSig.Namespace)) {
                reader.Skip();
            }

            // Subject, Conditions and Advice are optional but must come in this order. One that is
            // out of order is handed to LoadStatement below.
            if (reader.IsStartElement(Saml20Constants.Elements.Subject, Saml20Constants.Assertion)) {
                this.subject = serializer.LoadSubject(reader, keyInfoSerializer, outOfBandTokenResolver);
            }
            if (reader.IsStartElement(Saml20Constants.Elements.Conditions)) {
                this.conditions = serializer.LoadConditions(reader, keyInfoSerializer, outOfBandTokenResolver);
            }
            if (reader.IsStartElement(Saml20Constants.Elements.Advice)) {
                this.advice = serializer.LoadAdvice(reader, keyInfoSerializer, outOfBandTokenResolver);
            }
            // Every remaining child element is treated as a statement until the closing tag is
            // reached.
            while (reader.IsStartElement()) {
                statements.Add(serializer.LoadStatement(reader, keyInfoSerializer, outOfBandTokenResolver));
            }

            if (this.statements == null || this.statements.Count == 0) {
                throw new SecurityTokenException("saml:Assertion should have at least one saml:Statement element.");
            }

            reader.ReadEndElement();
        }
        /// <summary>
        /// Write the Assertion to the specified XmlWriter.
        /// </summary>
        /// <remarks>If the Assertion has been read through <see cref="ReadFrom"/> then the cached content is 
        /// written as it was read and no signing is done. 
        /// Otherwise the signature is computed when this method is called, using the algorithm and key 
        /// specified through the <see cref="Saml20Assertion.SigningCredentials"/>. 
        /// If no signing credentials are specified then <see cref="InvalidOperationException"/> is thrown.</remarks>
        public virtual void WriteTo(XmlWriter writer, SecurityTokenSerializer tokenSerializer) {
            // A read assertion is replayed byte for byte so its original signature stays valid.
            // Re-serialising could change the signed content.
            if (this.assertionRead != null) {
                XmlDictionaryReader assertionReader = XmlDictionaryReader.CreateTextReader(this.assertionRead.ToArray(), XmlDictionaryReaderQuotas.Max);
                writer.WriteNode(assertionReader, false);
            }
            else {
                if (this.signingCredentials == null) {
                    throw new InvalidOperationException("No Signing Credentials specified. Cannot serialize a unsigned SAML token.");
                }
                // The unsigned XML is built in memory, loaded into a document and signed there
                // before it is written out.
                MemoryStream stream = new MemoryStream();
                XmlDictionaryWriter assertionWriter = XmlDictionaryWriter.CreateTextWriter(stream);
                this.WriteXml(assertionWriter, tokenSerializer);
                assertionWriter.Flush();
                stream.Position = 0;

                XmlDocument assertionDoc = new XmlDocument();
                assertionDoc.Load(stream);

                XmlNode assertionElement = assertionDoc.DocumentElement;

                // Insert the signature element right after saml:Issuer.
                XmlElement signature = this.SignAssertion(assertionDoc, tokenSerializer);
                // Signature is supposed to appear as the second element. saml:Issuer SHOULD be the first element. Refer Saml2.0 Core specs.
                XmlNode issuerElement = assertionElement.ChildNodes[0];
                assertionElement.InsertAfter(signature, issuerElement);
                assertionElement.WriteTo(writer); // write xml

            }
        }
        /// <summary>
        /// Writes the Assertion in XML infoset.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer) {
            CheckObjectValidity();
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }
            writer.WriteStartElement(Saml20Constants.Elements.Assertion, Saml20Constants.Assertion);

            writer.WriteAttributeString(Saml20Constants.Attributes.Version, this.version);
            writer.WriteAttributeString(Saml20Constants.Attributes.ID, this.assertionID);
            // Written with millisecond precision and a literal Z. The value must already be UTC,
            // since it is not converted here.
            writer.WriteAttributeString(Saml20Constants.Attributes.IssueInstant, this.issueInstant.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", DateTimeFormatInfo.InvariantInfo));

            writer.WriteStartElement(Saml20Constants.Elements.Issuer, Saml20Constants.Assertion);

            if (!string.IsNullOrEmpty(this.nameQualifier)) {
                writer.WriteAttributeString(Saml20Constants.Attributes.NameQualifier, this.nameQualifier);
            }
            if (!string.IsNullOrEmpty(this.spNameQualifier)) {
                writer.WriteAttributeString(Saml20Constants.Attributes.SPNameQualifier, this.spNameQualifier);
            }
            if (!string.IsNullOrEmpty(this.spProviderID)) {
                writer.WriteAttributeString(Saml20Constants.Attributes.SPProviderID, this.spProviderID);
            }
            if (!string.IsNullOrEmpty(this.issuerFormat)) {
                writer.WriteAttributeString(Saml20Constants.Attributes.Format, this.issuerFormat);
            }
            // Issuer is written as the first child so that WriteTo can insert the signature after
            // ChildNodes[0].
            writer.WriteString(this.issuer);
            writer.WriteEndElement(); //saml:Issuer

            if (this.subject != null) {
                this.subject.WriteXml(writer, tokenSerializer);
            }
            if (this.conditions != null) {
                this.conditions.WriteXml(writer, tokenSerializer);
            }
            if (this.advice != null) {
                this.advice.WriteXml(writer, tokenSerializer);
            }

            for (int i = 0; i < this.statements.Count; i++) {
                this.statements[i].WriteXml(writer, tokenSerializer);
            }

            writer.WriteEndElement();
        }

        private XmlElement SignAssertion(XmlDocument dataToSign, SecurityTokenSerializer tokenSerializer) {
            SignedXml signedXml = new SignedXml(dataToSign);

            Reference reference = new Reference();
            // SignedXml locates the target through its ID attribute, so this must match the ID
            // written by WriteXml.
            reference.Uri = "#" + this.assertionID;
            reference.AddTransform(new XmlDsigC14NTransform());
            // The enveloped transform keeps the signature itself out of the digest once it sits
            // inside the assertion.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference);

            // The true argument means signing requires the private key. Any key that is not
            // asymmetric is cast to SymmetricSecurityKey, so other key types throw
            // InvalidCastException.
            if (this.signingCredentials.SigningKey is AsymmetricSecurityKey) {
                signedXml.SigningKey = ((AsymmetricSecurityKey)this.signingCredentials.SigningKey).GetAsymmetricAlgorithm(this.signingCredentials.SignatureAlgorithm, true);
                signedXml.ComputeSignature();
            }
            else {
                signedXml.ComputeSignature(((SymmetricSecurityKey)this.signingCredentials.SigningKey).GetKeyedHashAlgorithm(this.signingCredentials.SignatureAlgorithm));
            }

            // Serialize the KeyInfo element.
            XmlElement xmlSignature = signedXml.GetXml();
            MemoryStream stream = new MemoryStream();
            XmlDictionaryWriter keyInfoWriter = XmlDictionaryWriter.CreateTextWriter(stream);

            // KeyInfo is added after ComputeSignature. It lies outside SignedInfo, so the
            // signature value is unaffected.
            tokenSerializer.WriteKeyIdentifier(keyInfoWriter, this.signingCredentials.SigningKeyIdentifier);

            keyInfoWriter.Flush();
            stream.Position = 0;

            // Load the stream into the signature's owner document so that a KeyInfo element can be cloned from it.
            XmlDocument tempDoc = xmlSignature.OwnerDocument;
            tempDoc.Load(stream);

            // Clone a new element which will be parented to the Signature element.
            xmlSignature.AppendChild(tempDoc.DocumentElement.CloneNode(true));

            // close the writer and release the resources
            keyInfoWriter.Close();

            return xmlSignature;
        }
    }
}
