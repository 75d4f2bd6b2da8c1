using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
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

            SecurityTokenAuthenticator authenticator = this.host.Manager.CreateSecurityTokenAuthenticator(
                Host.Requirement(SecurityTokenTypes.UserName), out resolver);

            Assert.IsNotType<Saml20SecurityTokenAuthenticator>(authenticator);
            Assert.IsAssignableFrom<Saml20SecurityTokenAuthenticator>(this.host.Authenticator);
        }

        [Fact]
        public void CustomValidationModeNeedsAValidator()
        {
            this.host.Credentials.IssuedTokenAuthentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            SecurityTokenResolver resolver;

            Assert.Throws<InvalidOperationException>(() => this.host.Manager.CreateSecurityTokenAuthenticator(Host.Requirement(Host.TokenType), out resolver));
        }
    }
}
