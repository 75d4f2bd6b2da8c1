/*
 * Exercises the full SAML 2.0 token path: Host.Assertion builds an assertion, which is written,
 * read back as a signed token, validated into authorization policies and evaluated into claim
 * sets. The tests show that the reader refuses altered or unsigned XML and decrypts encrypted
 * assertions and attributes. They also check validity conditions with five minutes of skew and the
 * holder-of-key confirmation that becomes a symmetric key and a claim. Collections of a read token
 * are frozen, and an assertion key identifier clause matches only its own token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace MinoTia.Security.Saml20.Tests
{
    public class TokenTests
    {
        private readonly Host host = new Host();

        [Fact]
        public void SignedAssertionReadsBackAndValidatesIntoClaims()
        {
            Saml20Assertion assertion = Host.Assertion();
            ((Saml20AttributeStatement)assertion.Statements[0]).Attributes.Add(Host.Attribute("nickname", ""));

            Saml20SecurityToken token = this.host.RoundTrip(assertion);

            // The token Id comes from the assertion's AssertionID.
            Assert.Equal(assertion.AssertionID, token.Id);
            Assert.Equal("https://idp.example/", token.Assertion.Issuer);
            Saml20AttributeStatement statement = (Saml20AttributeStatement)token.Assertion.Statements[0];
            Assert.Equal(new[] { "admin", "user" }, statement.Attributes[0].AttributeValues);
            Assert.Equal(new[] { "" }, statement.Attributes[1].AttributeValues);
            ReadOnlyCollection<ClaimSet> claimSets = Host.Evaluate(this.host.Validate(token));
            // Role claims are looked up by the attribute format plus the attribute name; List
            // equality also requires the written order of values.
            Assert.Equal(new List<string> { "admin", "user" }, Host.Values(claimSets, Host.AttributeFormat + "/role"));
        }

        [Fact]
        public void AlteredOrUnsignedAssertionIsRefused()
        {
            XmlDocument altered = new XmlDocument();
            altered.LoadXml(this.host.Write(new Saml20SecurityToken(Host.Assertion())));
            // The clone is taken before the value is changed, so the unsigned copy keeps the
            // original content and differs only by the missing signature.
            XmlDocument unsigned = (XmlDocument)altered.Clone();
            // Changing the first AttributeValue after signing must break the signature check when
            // the XML is read.
            altered.GetElementsByTagName("AttributeValue", Saml20Constants.Assertion)[0].InnerText = "root";
            XmlNode signature = unsigned.GetElementsByTagName("Signature", Saml20Constants.XmlDSig.Namespace)[0];
            signature.ParentNode.RemoveChild(signature);

            Assert.Equal("Unable to validate the Signature on SAML.",
                Assert.Throws<SecurityTokenException>(() => this.host.Read(altered.OuterXml)).Message);
            Assert.Equal("<saml:Assertion> does not carry a ds:Signature element.",
                Assert.Throws<SecurityTokenException>(() => this.host.Read(unsigned.OuterXml)).Message);
            // This authenticator has only an RSA token authenticator to accept the signer, so
            // validation fails even on an intact, correctly signed token.
            Saml20SecurityTokenAuthenticator rsaOnly = new Saml20SecurityTokenAuthenticator(new SecurityTokenAuthenticator[] { new RsaSecurityTokenAuthenticator() });
            Assert.Equal("The signer of the SAML token could not be validated.",
                Assert.Throws<SecurityTokenException>(() => rsaOnly.ValidateToken(this.host.RoundTrip(Host.Assertion()))).Message);
        }

        [Fact]
        public void EncryptedAssertionAndAttributeReadBack()
        {
            Saml20Assertion assertion = Host.Assertion();
            Saml20AttributeStatement encrypted = new Saml20AttributeStatement();
            // The mail attribute is encrypted on its own in an extra statement, and the whole
            // assertion is encrypted again below, so reading needs two decryptions.
            encrypted.EncryptedAttributes.Add(new Saml20EncryptedAttribute(Host.Attribute("mail", "a@example.org"), Host.EncryptForSp()));
            assertion.Statements.Add(encrypted);

            string xml = this.host.Write(new Saml20SecurityToken(new Saml20EncryptedAssertion(assertion, Host.EncryptForSp())));
            Saml20SecurityToken token = this.host.Read(xml);

            // The plaintext address must not appear anywhere in the written XML.
            Assert.DoesNotContain("a@example.org", xml);
            Assert.Equal(assertion.AssertionID, token.Assertion.AssertionID);
            // A token read from encrypted XML must keep the same AssertionID when it is written
            // and read again.
            Assert.Equal(assertion.AssertionID, this.host.Read(this.host.Write(token)).Assertion.AssertionID);
            // Both the encrypted-assertion XML and the plain assertion that holds only the
            // encrypted attribute are checked.
            foreach (string written in new[] { xml, this.host.Write(new Saml20SecurityToken(assertion)) })
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(written);
                XmlElement encryptedData = (XmlElement)document.GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0];
                // Inside EncryptedData, KeyInfo must come directly before CipherData, which is the
                // element order the XML Encryption schema requires.
                Assert.Equal("KeyInfo", encryptedData["CipherData", EncryptedXml.XmlEncNamespaceUrl].PreviousSibling.LocalName);
            }
            ReadOnlyCollection<ClaimSet> claimSets = Host.Evaluate(this.host.Validate(token));
            Assert.Equal(new List<string> { "admin", "user" }, Host.Values(claimSets, Host.AttributeFormat + "/role"));
            // Claims from the decrypted attribute appear alongside those from the plain attribute
            // statement.
            Assert.Equal(new List<string> { "a@example.org" }, Host.Values(claimSets, Host.AttributeFormat + "/mail"));
        }

        [Fact]
        public void ConditionsAreCheckedWithFiveMinutesOfSkew()
        {
            // It expired six minutes ago, which is beyond the five-minute skew, so validation
            // throws.
            Saml20Assertion expired = Host.Assertion();
            expired.Conditions = new Saml20Conditions();
            expired.Conditions.NotBefore = DateTime.UtcNow.AddHours(-1);
            expired.Conditions.NotOnOrAfter = DateTime.UtcNow.AddMinutes(-6);
            // It expired only four minutes ago and has no NotBefore, so the skew still accepts it.
            Saml20Assertion withinSkew = Host.Assertion();
            withinSkew.Conditions = new Saml20Conditions();
            withinSkew.Conditions.NotOnOrAfter = DateTime.UtcNow.AddMinutes(-4);

            Saml20SecurityToken expiredToken = this.host.RoundTrip(expired);

            Assert.Equal("The SAML token is not time effective.",
                Assert.Throws<SecurityTokenException>(() => this.host.Validate(expiredToken)).Message);
            Assert.Single(this.host.Validate(this.host.RoundTrip(withinSkew)));
        }

        [Fact]
        public void HolderOfKeyConfirmationGivesTheKeyAndItsClaims()
        {
            // A fixed seed gives a reproducible 32-byte symmetric key.
            byte[] secret = new byte[32];
            new Random(7).NextBytes(secret);
            // The secret is encrypted with RSA-OAEP to the SP certificate and identified by that
            // certificate's thumbprint, so reading must unwrap it with the SP key.
            EncryptedKeyIdentifierClause encryptedKey = new EncryptedKeyIdentifierClause(
                new X509AsymmetricSecurityKey(Host.Sp).EncryptKey(EncryptedXml.XmlEncRSAOAEPUrl, secret), EncryptedXml.XmlEncRSAOAEPUrl,
                new SecurityKeyIdentifier(new X509ThumbprintKeyIdentifierClause(Host.Sp)));
            Saml20SubjectConfirmationData data = new Saml20SubjectConfirmationData();
            data.KeyInfos.Add(new SecurityKeyIdentifier(encryptedKey));
            Saml20Assertion assertion = Host.Assertion();
            assertion.Subject = new Saml20Subject();
            assertion.Subject.SubjectConfirmations.Add(new Saml20SubjectConfirmation(new Uri("urn:oasis:names:tc:SAML:2.0:cm:holder-of-key"), data));

            Saml20SecurityToken token = this.host.RoundTrip(assertion);

            // The read token's only security key must be the unwrapped secret.
            Assert.Equal(secret, ((SymmetricSecurityKey)Assert.Single(token.SecurityKeys)).GetSymmetricKey());
            // The confirmation's key collection becomes read-only once the token is read.
            Assert.Throws<InvalidOperationException>(() => token.Assertion.Subject.SubjectConfirmations[0].SubjectConfirmationData.SecurityKeys.Clear());
            ReadOnlyCollection<ClaimSet> claimSets = Host.Evaluate(this.host.Validate(token));
            // The key shows up as a Hash claim with the PossessProperty right, and its resource is
            // the encrypted key bytes, not the plain secret.
            Claim keyClaim = Assert.Single(claimSets[0].FindClaims(ClaimTypes.Hash, Rights.PossessProperty));
            Assert.Equal(encryptedKey.GetEncryptedKey(), (byte[])keyClaim.Resource);
            Assert.Equal(new List<string> { "admin", "user" }, Host.Values(claimSets, Host.AttributeFormat + "/role"));
        }

        [Fact]
        public void ReadTokenRefusesChanges()
        {
            Saml20SecurityToken token = this.host.RoundTrip(Host.Assertion());
            Saml20AttributeStatement statement = (Saml20AttributeStatement)token.Assertion.Statements[0];

            // Value, attribute and statement collections of a read token are frozen, and each
            // throws InvalidOperationException on change.
            Assert.Throws<InvalidOperationException>(() => statement.Attributes[0].AttributeValues.Add("root"));
            Assert.Throws<InvalidOperationException>(() => statement.Attributes.Clear());
            Assert.Throws<InvalidOperationException>(() => token.Assertion.Statements.RemoveAt(0));
        }

        [Fact]
        public void AssertionClauseMatchesItsOwnTokenOnly()
        {
            Saml20SecurityToken token = new Saml20SecurityToken(Host.Assertion());
            Saml20SecurityToken other = new Saml20SecurityToken(Host.Assertion());

            // The clause comes from token; other is built from a separate assertion, so the clause
            // must not match it.
            Saml20AssertionKeyIdentifierClause clause = token.CreateKeyIdentifierClause<Saml20AssertionKeyIdentifierClause>();

            Assert.True(token.MatchesKeyIdentifierClause(clause));
            Assert.False(other.MatchesKeyIdentifierClause(clause));
        }
    }
}
