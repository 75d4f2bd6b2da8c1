/*
 * Tests how the service credentials' manager picks and builds the SAML 2.0 authenticator. xUnit
 * makes a new class instance for each test, so each test gets its own Host and its credential
 * changes stay within that test.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Principal;
using System.ServiceModel.Security;
using Xunit;

namespace MinoTia.Security.Saml20.Tests
{
    public class ManagerTests
    {
        private readonly Host host = new Host();

        [Fact]
        public void OtherTokenTypesGoToTheBase()
        {
            SecurityTokenResolver resolver;

            // A UserName requirement is not the SAML 2.0 type, so the manager must hand creation
            // to its base class; the resolver output is not inspected.
            SecurityTokenAuthenticator authenticator = this.host.Manager.CreateSecurityTokenAuthenticator(
                Host.Requirement(SecurityTokenTypes.UserName), out resolver);

            Assert.IsNotType<Saml20SecurityTokenAuthenticator>(authenticator);
            Assert.IsAssignableFrom<Saml20SecurityTokenAuthenticator>(this.host.Authenticator);
        }

        [Fact]
        public void CustomValidationModeNeedsAValidator()
        {
            // Custom mode is set but no custom validator is assigned, so building the SAML
            // authenticator must throw InvalidOperationException.
            this.host.Credentials.IssuedTokenAuthentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            SecurityTokenResolver resolver;

            Assert.Throws<InvalidOperationException>(() => this.host.Manager.CreateSecurityTokenAuthenticator(Host.Requirement(Host.TokenType), out resolver));
        }
    
        [Fact]
        public void IdentityOfAnX509TokenIsTheFirstOfItsIdentities()
        {
            Saml20SecurityTokenAuthenticator authenticator = (Saml20SecurityTokenAuthenticator)this.host.Authenticator;

            IIdentity identity = authenticator.ResolveIdentity(Host.Assertion(), new X509SecurityToken(Host.Idp));

            Assert.Equal("X509", identity.AuthenticationType);
            Assert.EndsWith(Host.Idp.Thumbprint, identity.Name);
        }

        [Fact]
        public void CloneKeepsItsSamlSerializer()
        {
            Saml20Serializer serializer = new Saml20Serializer();
            this.host.Credentials.SamlSerializer = serializer;

            // Assert.Same checks reference identity, so the clone must share the serializer
            // instance rather than build a new one.
            Assert.Same(serializer, ((Saml20ServiceCredentials)this.host.Credentials.Clone()).SamlSerializer);
        }
    }
}
