using System;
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
            proxy.Count = 2;
            proxy.Audiences.Add(new Uri("https://proxy.example/"));
            assertion.Conditions.Conditions.Add(proxy);

            Saml20Conditions read = this.host.RoundTrip(assertion).Assertion.Conditions;

            Assert.Equal(2, read.Conditions.Count);
            Assert.Equal(new Uri("https://sp.example/"), Assert.Single(Assert.IsType<Saml20AudienceRestriction>(read.Conditions[0]).Audiences));
            Saml20ProxyRestriction readProxy = Assert.IsType<Saml20ProxyRestriction>(read.Conditions[1]);
            Assert.Equal(2, readProxy.Count);
            Assert.Equal(new Uri("https://proxy.example/"), Assert.Single(readProxy.Audiences));
            Assert.Throws<InvalidOperationException>(() => readProxy.Audiences.Clear());
        }

        [Fact]
        public void BearerConfirmationsRoundTripWithoutDataAndWithInResponseTo()
        {
            Uri bearer = new Uri("urn:oasis:names:tc:SAML:2.0:cm:bearer");
            Saml20SubjectConfirmationData data = new Saml20SubjectConfirmationData();
            data.InResponseTo = "_request1";
            Saml20Assertion assertion = Host.Assertion();
            assertion.Subject = new Saml20Subject();
            assertion.Subject.SubjectConfirmations.Add(new Saml20SubjectConfirmation(bearer));
            assertion.Subject.SubjectConfirmations.Add(new Saml20SubjectConfirmation(bearer, data));

            Saml20SecurityToken token = this.host.RoundTrip(assertion);

            Assert.Equal(2, token.Assertion.Subject.SubjectConfirmations.Count);
            Assert.Equal(bearer, token.Assertion.Subject.SubjectConfirmations[0].Method);
            Assert.Null(token.Assertion.Subject.SubjectConfirmations[0].SubjectConfirmationData);
            Assert.Equal("_request1", token.Assertion.Subject.SubjectConfirmations[1].SubjectConfirmationData.InResponseTo);
            Assert.Empty(token.SecurityKeys);
        }

        [Fact]
        public void EmptyAssertionIdIsRefused()
        {
            Saml20Assertion assertion = new Saml20Assertion();

            Assert.Throws<ArgumentException>(() => assertion.AssertionID = "");
        }
    }
}
