/*
 * Command-line tool with two modes. "issue" builds an assertion from NAME=VALUE pairs, signs it
 * with the idp certificate, optionally encrypts it to the sp certificate, and writes the token XML
 * to standard output. "validate" reads such XML from a file with the token manager's serializer,
 * checks it with the manager's authenticator, evaluates the resulting policies, and prints the
 * assertion's ID, issuer, validity and claims. Main turns the outcome into an exit code: 0 on
 * success, 1 when the token is refused, and 2 on a usage error.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Xml;
using MinoTia.Security.Saml20.Stubs;

namespace MinoTia.Security.Saml20.Example
{
    /// <summary>
    /// Issues a SAML 2.0 token from the idp certificate, and validates one as a WCF service that
    /// holds the sp certificate does.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The SAML 2.0 token type that Validate asks the token manager for an authenticator of.
        /// </summary>
        private const string TokenType = "http://docs.oasis-open.org/wss/oasis-wss-saml-token-profile-1.1#SAMLV2.0";
        private const string Usage = "usage: Example.exe issue [--encrypt] NAME=VALUE...\n       Example.exe validate FILE";

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "issue")
            {
                // --encrypt counts only right after "issue". "issue --encrypt role=admin" gives
                // encrypt true and pairs ["role=admin"]; the flag in any later place has no '='
                // and is refused as a pair.
                bool encrypt = args.Length > 1 && args[1] == "--encrypt";
                string[] pairs = args.Skip(encrypt ? 2 : 1).ToArray();
                // At least one pair is needed, and each must have '=' after a non-empty name. "=x"
                // has the sign at index 0 and is refused, while "x=" passes with an empty value.
                if (pairs.Length > 0 && Array.TrueForAll(pairs, pair => pair.IndexOf('=') > 0))
                {
                    Issue(pairs, encrypt);
                    return 0;
                }
            }
            else if (args.Length == 2 && args[0] == "validate")
            {
                return Validate(args[1]);
            }

            // Reached for no arguments, an unknown command, issue without valid pairs, or validate
            // without exactly one file.
            Console.Error.WriteLine(Usage);
            return 2;
        }

        private static X509Certificate2 Certificate(string name)
        {
            // Each certificate is read from NAME.pfx in a certs folder beside the program; the
            // .pfx also carries the private key that signing needs.
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", name + ".pfx"), "test");
        }

        private static void Issue(string[] pairs, bool encrypt)
        {
            X509Certificate2 idp = Certificate("idp");
            Saml20Assertion assertion = new Saml20Assertion();
            assertion.Issuer = "https://idp.example/";
            // The key identifier is a thumbprint clause of the idp certificate, which is the
            // certificate Validate lists as known. The signature is RSA-SHA256 over a SHA-256
            // digest.
            assertion.SigningCredentials = new SigningCredentials(new X509AsymmetricSecurityKey(idp), SignedXml.XmlDsigRSASHA256Url,
                SignedXml.XmlDsigSHA256Url, new SecurityKeyIdentifier(new X509ThumbprintKeyIdentifierClause(idp)));
            assertion.Conditions = new Saml20Conditions();
            assertion.Conditions.NotBefore = DateTime.UtcNow;
            assertion.Conditions.NotOnOrAfter = assertion.Conditions.NotBefore.AddHours(1);

            // A name given twice gets both values in one attribute.
            Saml20AttributeStatement statement = new Saml20AttributeStatement();
            Dictionary<string, Saml20Attribute> attributes = new Dictionary<string, Saml20Attribute>();
            foreach (string pair in pairs)
            {
                // The name ends at the first '=', and the value is everything after it: "a=b=c"
                // gives attribute a with value "b=c".
                string name = pair.Substring(0, pair.IndexOf('='));
                if (!attributes.ContainsKey(name))
                {
                    // The attribute is created and added only the first time a name appears, so
                    // attributes keep the order in which their names first occur.
                    attributes[name] = new Saml20Attribute();
                    attributes[name].Name = name;
                    attributes[name].NameFormat = "urn:oasis:names:tc:SAML:2.0:attrname-format:basic";
                    statement.Attributes.Add(attributes[name]);
                }
                attributes[name].AttributeValues.Add(pair.Substring(name.Length + 1));
            }
            assertion.Statements.Add(statement);

            Saml20SecurityToken token;
            if (encrypt)
            {
                X509Certificate2 sp = Certificate("sp");
                // AES-256 encrypts the content with a 32-byte key, which is wrapped with RSA-OAEP
                // under the sp certificate and named by its thumbprint. Reading it therefore needs
                // the sp private key, which Validate gives the service.
                token = new Saml20SecurityToken(new Saml20EncryptedAssertion(assertion, new EncryptionParameters(EncryptedXml.XmlEncAES256Url, 32,
                    new X509SecurityToken(sp), new SecurityKeyIdentifier(new X509ThumbprintKeyIdentifierClause(sp)), EncryptedXml.XmlEncRSAOAEPUrl)));
            }
            else
            {
                token = new Saml20SecurityToken(assertion);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            // Without the declaration, the output is the token element alone and can be saved to a
            // file for validate.
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(Console.Out, settings))
            {
                new Saml20TokenSerializer(SecurityVersion.WSSecurity11, new Saml20Serializer()).WriteToken(writer, token);
            }
            Console.WriteLine();
        }

        private static int Validate(string file)
        {
            // What WCF does with a SAML 2.0 token that reaches the service. The signer must be a
            // known certificate; as the idp certificate is self-signed, no chain is checked.
            Saml20ServiceCredentials credentials = new Saml20ServiceCredentials();
            credentials.ServiceCertificate.Certificate = Certificate("sp");
            credentials.IssuedTokenAuthentication.KnownCertificates.Add(Certificate("idp"));
            credentials.IssuedTokenAuthentication.CertificateValidationMode = X509CertificateValidationMode.None;

            ServiceCredentialsSecurityTokenManager manager = (ServiceCredentialsSecurityTokenManager)credentials.CreateSecurityTokenManager();
            SecurityTokenSerializer serializer = manager.CreateSecurityTokenSerializer(
                MessageSecurityVersion.WSSecurity11WSTrust13WSSecureConversation13WSSecurityPolicy12.SecurityTokenVersion);
            RecipientServiceModelSecurityTokenRequirement requirement = new RecipientServiceModelSecurityTokenRequirement();
            requirement.TokenType = TokenType;
            SecurityTokenResolver resolver;
            // This resolver is used when reading, inside UnwrappingTokenResolver, to find the keys
            // that the token's clauses name.
            SecurityTokenAuthenticator authenticator = manager.CreateSecurityTokenAuthenticator(requirement, out resolver);

            try
            {
                Saml20SecurityToken token;
                using (XmlReader reader = XmlReader.Create(file))
                {
                    // Skips any declaration and whitespace, so the reader is on the root element
                    // when the serializer checks it.
                    reader.MoveToContent();
                    // Only SecurityTokenException is caught below. An unreadable file or a token
                    // of another type ends the program with its own exception.
                    token = (Saml20SecurityToken)serializer.ReadToken(reader, new UnwrappingTokenResolver(resolver));
                }
                // ValidateToken returns the token's authorization policies. The context evaluates
                // them while it is being built and gathers the claim sets they add.
                PolicyEvaluationContext context = new PolicyEvaluationContext(authenticator.ValidateToken(token));

                Console.WriteLine("Assertion: {0}", token.Id);
                Console.WriteLine("Issuer:    {0}", token.Assertion.Issuer);
                Console.WriteLine("Valid:     {0:yyyy-MM-ddTHH:mm:ssZ} to {1:yyyy-MM-ddTHH:mm:ssZ}", token.ValidFrom, token.ValidTo);
                foreach (ClaimSet claimSet in context.ClaimSets)
                {
                    foreach (Claim claim in claimSet)
                    {
                        // Byte-array resources are printed as Base64; any other resource is
                        // printed in its string form.
                        byte[] bytes = claim.Resource as byte[];
                        Console.WriteLine("Claim:     {0} = {1}", claim.ClaimType, bytes != null ? Convert.ToBase64String(bytes) : claim.Resource);
                    }
                }
                return 0;
            }
            catch (SecurityTokenException e)
            {
                Console.Error.WriteLine("Refused: {0}", e.Message);
                return 1;
            }
        }
    }
}
