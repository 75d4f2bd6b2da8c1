/*
 * Round-trip tests of assertion parts through the serializer that Host builds. They cover audience
 * and proxy restrictions in the conditions, bearer subject confirmations with and without data,
 * and the refusal of an empty assertion ID. xUnit creates a new instance, and so a new Host, for
 * each test.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace MinoTia.Security.Saml20.Tests
{
    public class AssertionPartsTests
    {
        private readonly Host host = new Host();

        [Fact]
        public void AudienceAndProxyRestrictionsRoundTrip()
        {
            Saml20Assertion assertion = Host.Assertion();
            assertion.Conditions = new Saml20Conditions();
            assertion.Conditions.Conditions.Add(new Saml20AudienceRestriction(new[] { new Uri("https://sp.example/") }));
            Saml20ProxyRestriction proxy = new Saml20ProxyRestriction();
            // A count of 0 checks that the zero is written as Count="0" and read back as 0, not
            // dropped as an unset value.
            proxy.Count = 0;
            proxy.Audiences.Add(new Uri("https://proxy.example/"));
            assertion.Conditions.Conditions.Add(proxy);

            string xml = this.host.Write(new Saml20SecurityToken(assertion));
            Saml20Conditions read = this.host.Read(xml).Assertion.Conditions;

            Assert.Contains("Count=\"0\"", xml);
            Assert.Equal(2, read.Conditions.Count);
            Assert.Equal(new Uri("https://sp.example/"), Assert.Single(Assert.IsType<Saml20AudienceRestriction>(read.Conditions[0]).Audiences));
            Saml20ProxyRestriction readProxy = Assert.IsType<Saml20ProxyRestriction>(read.Conditions[1]);
            Assert.Equal(0, readProxy.Count);
            Assert.Equal(new Uri("https://proxy.example/"), Assert.Single(readProxy.Audiences));
            // Collections read back refuse changes, as an ImmutableCollection does once it has
            // been made read-only.
            Assert.Throws<InvalidOperationException>(() => readProxy.Audiences.Clear());
        }

        [Fact]
        public void BearerConfirmationsRoundTripWithoutDataAndWithInResponseTo()
        {
            Uri bearer = new Uri("urn:oasis:names:tc:SAML:2.0:cm:bearer");
            // Assigned inside the lambda and used after it, so the token is read back in the
            // machine's own zone, not the zone it was written in.
            string xml = null;

            // Made and written in Tokyo, where the data's unset time bounds must stay unwritten.
            Host.InZone("Asia/Tokyo", () =>
            {
                Saml20SubjectConfirmationData data = new Saml20SubjectConfirmationData();
                data.InResponseTo = "_request1";
                Saml20Assertion assertion = Host.Assertion();
                assertion.Subject = new Saml20Subject();
                assertion.Subject.SubjectConfirmations.Add(new Saml20SubjectConfirmation(bearer));
                assertion.Subject.SubjectConfirmations.Add(new Saml20SubjectConfirmation(bearer, data));
                xml = this.host.Write(new Saml20SecurityToken(assertion));
            });
            Saml20SecurityToken token = this.host.Read(xml);

            // The written XML must contain no NotOnOrAfter, because neither confirmation data sets
            // its time bounds and the assertion has no conditions.
            Assert.DoesNotContain("NotOnOrAfter", xml);
            Assert.Equal(2, token.Assertion.Subject.SubjectConfirmations.Count);
            Assert.Equal(bearer, token.Assertion.Subject.SubjectConfirmations[0].Method);
            // A confirmation written without data must read back with null data, not with an empty
            // data element.
            Assert.Null(token.Assertion.Subject.SubjectConfirmations[0].SubjectConfirmationData);
            Assert.Equal("_request1", token.Assertion.Subject.SubjectConfirmations[1].SubjectConfirmationData.InResponseTo);
            // The test expects bearer confirmations to give the token no security keys.
            Assert.Empty(token.SecurityKeys);

            Saml20Assertion noConfirmation = Host.Assertion();
            noConfirmation.Subject = new Saml20Subject();
            Assert.Empty(this.host.RoundTrip(noConfirmation).Assertion.Subject.SubjectConfirmations);

            // This Subject has a NameID before its confirmation and is read through the
            // constructor directly. It checks that the name is stepped over and the confirmation
            // is still found.
            XmlReader reader = XmlReader.Create(new StringReader("<Subject xmlns='urn:oasis:names:tc:SAML:2.0:assertion'><NameID>alice</NameID>"
                + "<SubjectConfirmation Method='" + bearer + "'/></Subject>"));
            Saml20Subject withName = new Saml20Subject(reader, new Saml20Serializer(), this.host.Serializer, this.host.Resolver);
            Assert.Equal(bearer, Assert.Single(withName.SubjectConfirmations).Method);
        }

        [Fact]
        public void EmptyAssertionIdIsRefused()
        {
            Saml20Assertion assertion = new Saml20Assertion();

            Assert.Throws<ArgumentException>(() => assertion.AssertionID = "");
        }
    }
}
