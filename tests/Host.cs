/*
 * Assembles the library as a WCF service would. The sp certificate is the service certificate and
 * the idp certificate is a known issuer with no chain validation; from these come the token
 * manager and its serializer, SAML 2.0 authenticator and resolver. Static helpers build signing
 * and encryption settings, attributes and a default signed assertion. Instance helpers write,
 * read, round-trip and validate tokens, and Evaluate and Values turn the resulting policies into
 * claim sets and strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Text;
using System.Xml;
using MinoTia.Security.Saml20.Stubs;
using Xunit;

// Host.InZone changes the process's time zone, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTia.Security.Saml20.Tests
{
    /// <summary>
    /// Joins the library's classes as WCF does: the credentials, their token manager, and the
    /// manager's serializer, authenticator and resolver for SAML 2.0 tokens.
    /// </summary>
    public class Host
    {
        public const string TokenType = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV2.0";
        public const string AttributeFormat = "urn:oasis:names:tc:SAML:2.0:attrname-format:basic";

        /// <summary>
        /// Loaded once, when Host is first used, and shared by all tests. A missing or unreadable
        /// file makes the type fail to initialize.
        /// </summary>
        public static readonly X509Certificate2 Idp = Load("idp.pfx");
        public static readonly X509Certificate2 Sp = Load("sp.pfx");

        /// <summary>
        /// Field initializers run before the constructor body, so Credentials already exists when
        /// the constructor fills it in.
        /// </summary>
        public readonly Saml20ServiceCredentials Credentials = new Saml20ServiceCredentials();
        public readonly ServiceCredentialsSecurityTokenManager Manager;
        public readonly SecurityTokenSerializer Serializer;
        public readonly SecurityTokenAuthenticator Authenticator;
        public readonly SecurityTokenResolver Resolver;

        public Host()
        {
            this.Credentials.ServiceCertificate.Certificate = Sp;
            this.Credentials.IssuedTokenAuthentication.KnownCertificates.Add(Idp);
            this.Credentials.IssuedTokenAuthentication.CertificateValidationMode = X509CertificateValidationMode.None;
            this.Manager = (ServiceCredentialsSecurityTokenManager)this.Credentials.CreateSecurityTokenManager();
            this.Serializer = this.Manager.CreateSecurityTokenSerializer(MessageSecurityVersion.WSSecurity11WSTrust13WSSecureConversation13WSSecurityPolicy12.SecurityTokenVersion);
            SecurityTokenResolver resolver;
            // Requirement(TokenType) asks for the SAML 2.0 authenticator. The resolver handed out
            // with it is kept only in its wrapped form.
            this.Authenticator = this.Manager.CreateSecurityTokenAuthenticator(Requirement(TokenType), out resolver);
            this.Resolver = new UnwrappingTokenResolver(resolver);
        }

        public static X509Certificate2 Load(string name)
        {
            return new X509Certificate2(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "certs", name), "test");
        }

        /// <summary>
        /// Runs the action with the local time zone set to the zone named, as on a machine there.
        /// </summary>
        public static void InZone(string zone, Action action)
        {
            // A null value is saved when TZ was unset, and setting null back removes the variable
            // again.
            string saved = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", zone);
            // Clearing the cache makes TimeZoneInfo.Local be looked up again, so the new TZ takes
            // effect inside the action.
            TimeZoneInfo.ClearCachedData();
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a failing action does not leave later tests in the
                // changed zone. The cache is cleared again for the same reason.
                Environment.SetEnvironmentVariable("TZ", saved);
                TimeZoneInfo.ClearCachedData();
            }
        }

        public static RecipientServiceModelSecurityTokenRequirement Requirement(string tokenType)
        {
            RecipientServiceModelSecurityTokenRequirement requirement = new RecipientServiceModelSecurityTokenRequirement();
            requirement.TokenType = tokenType;
            return requirement;
        }

        public static SigningCredentials Signing(X509Certificate2 certificate)
        {
            // Test tokens are signed with RSA-SHA1 over a SHA-1 digest and name the signer by
            // thumbprint.
            return new SigningCredentials(new X509AsymmetricSecurityKey(certificate), SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigSHA1Url,
                new SecurityKeyIdentifier(new X509ThumbprintKeyIdentifierClause(certificate)));
        }

        public static EncryptionParameters EncryptForSp()
        {
            // AES-256 with a 32-byte content key, wrapped with RSA-OAEP to the sp certificate,
            // which is also the service certificate set in the constructor.
            return new EncryptionParameters(EncryptedXml.XmlEncAES256Url, 32, new X509SecurityToken(Sp),
                new SecurityKeyIdentifier(new X509ThumbprintKeyIdentifierClause(Sp)), EncryptedXml.XmlEncRSAOAEPUrl);
        }

        public static Saml20Attribute Attribute(string name, params string[] values)
        {
            Saml20Attribute attribute = new Saml20Attribute();
            attribute.Name = name;
            attribute.NameFormat = AttributeFormat;
            foreach (string value in values)
            {
                attribute.AttributeValues.Add(value);
            }
            return attribute;
        }

        /// <summary>
        /// A signed assertion from the idp with one attribute statement holding role=admin,user.
        /// </summary>
        public static Saml20Assertion Assertion()
        {
            Saml20Assertion assertion = new Saml20Assertion();
            assertion.Issuer = "https://idp.example/";
            assertion.SigningCredentials = Signing(Idp);
            Saml20AttributeStatement statement = new Saml20AttributeStatement();
            statement.Attributes.Add(Attribute("role", "admin", "user"));
            assertion.Statements.Add(statement);
            return assertion;
        }

        public string Write(SecurityToken token)
        {
            StringBuilder xml = new StringBuilder();
            // The using block disposes the writer, which flushes it, before the builder is read;
            // reading inside the block could miss buffered output.
            using (XmlWriter writer = XmlWriter.Create(xml))
            {
                this.Serializer.WriteToken(writer, token);
            }
            return xml.ToString();
        }

        public Saml20SecurityToken Read(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                // The cast throws InvalidCastException for XML of any other token type.
                return (Saml20SecurityToken)this.Serializer.ReadToken(reader, this.Resolver);
            }
        }

        public Saml20SecurityToken RoundTrip(Saml20Assertion assertion)
        {
            return this.Read(this.Write(new Saml20SecurityToken(assertion)));
        }

        public ReadOnlyCollection<IAuthorizationPolicy> Validate(SecurityToken token)
        {
            return this.Authenticator.ValidateToken(token);
        }

        /// <summary>
        /// Evaluates the policies as the host does and gives the claim sets that they add.
        /// </summary>
        public static ReadOnlyCollection<ClaimSet> Evaluate(ReadOnlyCollection<IAuthorizationPolicy> policies)
        {
            // The context evaluates every policy while it is built, so its claim sets are complete
            // when returned.
            return new PolicyEvaluationContext(policies).ClaimSets;
        }

        public static List<string> Values(IEnumerable<ClaimSet> claimSets, string claimType)
        {
            List<string> values = new List<string>();
            foreach (ClaimSet claimSet in claimSets)
            {
                // Only claims of the given type with the PossessProperty right count. Each
                // resource is cast to string, so a resource of any other type throws.
                foreach (Claim claim in claimSet.FindClaims(claimType, Rights.PossessProperty))
                {
                    values.Add((string)claim.Resource);
                }
            }
            return values;
        }
    }
}
