/*
 * Supplies the service-side serializer and authenticator for SAML 2.0 tokens on top of the
 * standard service credentials token manager. The serializer pairs a WS-Security version, chosen
 * from the token version, with the SAML serializer held by the service credentials. For the SAML
 * 2.0 token type, the authenticator gets an out-of-band resolver built from the service
 * certificate and the known issuer certificates, plus supporting authenticators that check the
 * assertion's signer. Every other token type goes to the base manager.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace MinoTia.Security.Saml20
{
    internal class Saml20SecurityTokenManager : ServiceCredentialsSecurityTokenManager
    {
        public Saml20SecurityTokenManager(Saml20ServiceCredentials creds)
            : base(creds)
        { }

        public override SecurityTokenSerializer CreateSecurityTokenSerializer(SecurityTokenVersion version)
        {
            SecurityVersion wsVersion;
            // A token version that lists the WS-Security 1.0 extension schema gets WSSecurity10;
            // any other version falls to WSSecurity11.
            if (version.GetSecuritySpecifications().Contains("http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"))
            {
                wsVersion = SecurityVersion.WSSecurity10;
            }
            else
            {
                wsVersion = SecurityVersion.WSSecurity11;
            }

            // The cast holds because the only constructor passes a Saml20ServiceCredentials to the
            // base, which exposes it as ServiceCredentials.
            Saml20Serializer samlSerializer = ((Saml20ServiceCredentials)this.ServiceCredentials).SamlSerializer;
          
            return new Saml20TokenSerializer(wsVersion, samlSerializer);
        }

        /// <summary>
        /// This method returns a server-side instance of the token authenticator to use for validating Saml20SecurityToken instances.
        /// </summary>
        public override SecurityTokenAuthenticator CreateSecurityTokenAuthenticator(
            SecurityTokenRequirement tokenRequirement, out SecurityTokenResolver outOfBandTokenResolver)
        {
            if (tokenRequirement.TokenType == "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV2.0")
            {
                List<SecurityToken> tokens = new List<SecurityToken>();

                // The service's own certificate is added when present, so key identifiers that
                // name it can be resolved through the out-of-band resolver.
                if (this.ServiceCredentials.ServiceCertificate.Certificate != null)
                {
                    tokens.Add(new X509SecurityToken(this.ServiceCredentials.ServiceCertificate.Certificate));
                }

                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 cert in this.ServiceCredentials.IssuedTokenAuthentication.KnownCertificates)
                {
                    tokens.Add(new X509SecurityToken(cert));
                }

                // With canMatchLocalId set to false, the resolver matches these tokens only
                // through their key identifier clauses, not by local id.
                outOfBandTokenResolver = SecurityTokenResolver.CreateDefaultSecurityTokenResolver(tokens.AsReadOnly(), false);

                List<SecurityTokenAuthenticator> authenticators = new List<SecurityTokenAuthenticator>();

                // The X.509 authenticator is listed first, and Saml20SecurityTokenAuthenticator
                // takes claims from the first supporting authenticator that can validate the
                // signer, so certificate signers always meet the issuer validator.
                authenticators.Add(new X509SecurityTokenAuthenticator(this.GetIssuerCertificateValidator()));

                // Without this, a signer given only as a raw RSA key has no authenticator, and the
                // token is refused.
                if (this.ServiceCredentials.IssuedTokenAuthentication.AllowUntrustedRsaIssuers)
                    authenticators.Add(new RsaSecurityTokenAuthenticator());
                
                // Uses the default five-minute clock skew.
                return new Saml20SecurityTokenAuthenticator(authenticators);
            }

            return base.CreateSecurityTokenAuthenticator(tokenRequirement, out outOfBandTokenResolver);
        }

        private X509CertificateValidator GetIssuerCertificateValidator()
        {
            IssuedTokenServiceCredential auth = this.ServiceCredentials.IssuedTokenAuthentication;
            X509ChainPolicy chainPolicy = new X509ChainPolicy();
            chainPolicy.RevocationMode = auth.RevocationMode;
            // Any store location other than LocalMachine validates chains in the current user's
            // context.
            bool useMachineContext = auth.TrustedStoreLocation == StoreLocation.LocalMachine;

            switch (auth.CertificateValidationMode)
            {
                case X509CertificateValidationMode.None:
                    return X509CertificateValidator.None;
                case X509CertificateValidationMode.PeerTrust:
                    return X509CertificateValidator.PeerTrust;
                case X509CertificateValidationMode.PeerOrChainTrust:
                    return X509CertificateValidator.CreatePeerOrChainTrustValidator(useMachineContext, chainPolicy);
                case X509CertificateValidationMode.Custom:
                    if (auth.CustomCertificateValidator == null)
                    {
                        throw new InvalidOperationException("A custom certificate validator must be set when the certificate validation mode is Custom.");
                    }
                    return auth.CustomCertificateValidator;
                // Handles ChainTrust and any other mode value.
                default:
                    return X509CertificateValidator.CreateChainTrustValidator(useMachineContext, chainPolicy);
            }
        }
        
    }
}
