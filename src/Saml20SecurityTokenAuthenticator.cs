namespace MinoTia.Security.Saml20
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Security.Principal;
    using System.IdentityModel.Tokens;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Selectors;

    /// <summary>
    /// Serves as a Saml20 Token Authenticator, including token validation as well
    /// as claim extraction.
    /// </summary>
    public class Saml20SecurityTokenAuthenticator : SecurityTokenAuthenticator
    {
        private TimeSpan clockSkew;
        private List<SecurityTokenAuthenticator> supportingAuthenticators = new List<SecurityTokenAuthenticator>();
        /// <summary>
        /// Mutable static, so a change affects every authenticator later created with the
        /// one-argument constructor.
        /// </summary>
        public static TimeSpan DefaultMaxSkew = new TimeSpan(0, 5, 0);

        /// <summary>
        /// Constructor that takes a list of supporting token authenticators that
        /// will be used to investigate the Saml20 tokens.
        /// </summary>
        /// <param name="supportingAuthenticators">The supporting authenticators.</param>
        public Saml20SecurityTokenAuthenticator(IEnumerable<SecurityTokenAuthenticator> supportingAuthenticators)
            : this(supportingAuthenticators, Saml20SecurityTokenAuthenticator.DefaultMaxSkew)
        {
        }

        /// <summary>
        /// Constructor that accepts a list of supporting authenticators and a time span
        /// that represents the allowed skew between the token issuer and the relying party.
        /// 
        /// Default skew is 5 minutes. 
        /// </summary>
        /// <param name="supportingAuthenticators">The supporting authenticators.</param>
        /// <param name="clockSkew">The clock skew.</param>
        public Saml20SecurityTokenAuthenticator(IEnumerable<SecurityTokenAuthenticator> supportingAuthenticators, TimeSpan clockSkew)
        {
            this.clockSkew = clockSkew;

            // The list starts empty, so an empty sequence leaves no authenticator to resolve the
            // signer with, and every token is refused.
            foreach (SecurityTokenAuthenticator authenticator in supportingAuthenticators)
            {
                this.supportingAuthenticators.Add(authenticator);
            }
        }

        /// <summary>
        /// Determines whether the specified token can be validated.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>
        /// <c>true</c> if the specified token can be validated; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CanValidateTokenCore(SecurityToken token)
        {
            return (token is Saml20SecurityToken);
        }

        /// <summary>
        /// Validates the token and ensures the signature key is valid.
        /// With the signature key, this token authenticator acts as the claim extractor.
        /// </summary>
        /// <param name="token">The token</param>
        /// <returns>A collection of authorization policies.</returns>
        protected override ReadOnlyCollection<IAuthorizationPolicy> ValidateTokenCore(SecurityToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            Saml20SecurityToken saml20Token = token as Saml20SecurityToken;
            if (saml20Token == null)
            {
                throw new ArgumentException("token");
            }

            // make sure this token isn't invalid
            // invalidated -> no signing token
            // implying not signed in any way
            if (saml20Token.Assertion.SigningToken == null)
            {
                throw new SecurityTokenException("The SAML token is not signed.");
            }

            if (saml20Token.Assertion.Conditions != null)
            {
                DateTime nb = saml20Token.Assertion.Conditions.NotBefore;
                DateTime na = saml20Token.Assertion.Conditions.NotOnOrAfter;

                // clock skew compensation
                nb = nb < DateTime.MinValue.Add(clockSkew) ? nb : nb.Subtract(clockSkew);
                na = na > DateTime.MaxValue.Subtract(clockSkew) ? na : na.Add(clockSkew);

                DateTime now = DateTime.UtcNow;
                // Lower bound inclusive, upper bound exclusive, compared in UTC.
                if (!(nb.ToUniversalTime() <= now && now < na.ToUniversalTime()))
                {
                    throw new SecurityTokenException("The SAML token is not time effective.");
                }
            }

            // extract the authorization claim set to be used for building the authorization context
            ClaimSet authzClaimSet = this.ResolveClaimSet(saml20Token.Assertion, saml20Token.Assertion.SigningToken);
            if (authzClaimSet == null)
            {
                throw new SecurityTokenException("The signer of the SAML token could not be validated.");
            }

            // build the authorization context
            List<IAuthorizationPolicy> policies = new List<IAuthorizationPolicy>();
            // One policy per statement; an assertion with no statements yields an empty
            // collection.
            foreach (Saml20Statement statement in saml20Token.Assertion.Statements)
            {
                policies.Add(statement.CreatePolicy(authzClaimSet, saml20Token.Assertion, this));
            }

            return policies.AsReadOnly();
        }

        /// <summary>
        /// Extracts the <see cref="ClaimSet"/> representing the authorization attributes from the key 
        /// identifier clause or security token.
        /// </summary>
        /// <param name="assertion">Containing assertion.</param>
        /// <param name="token">The security token to extract the authorization claims from.</param>
        /// <returns>A <see cref="ClaimSet"/> representing the tokens clams.</returns>
        public virtual ClaimSet ResolveClaimSet(Saml20Assertion assertion, SecurityToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            // Authenticators are tried in list order and the first non-empty claim set wins, so
            // order sets precedence.
            for (int i = 0; i < this.supportingAuthenticators.Count; i++)
            {
                if (this.supportingAuthenticators[i].CanValidateToken(token))
                {
                    ReadOnlyCollection<IAuthorizationPolicy> policies = this.supportingAuthenticators[i].ValidateToken(token);
                    AuthorizationContext ctx = AuthorizationContext.CreateDefaultAuthorizationContext(policies);

                    if (ctx.ClaimSets.Count > 0)
                    {
                        return ctx.ClaimSets[0];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the <see cref="ClaimSet"/> representing the authorization attributes from the key 
        /// identifier clause or security token.
        /// </summary>
        /// <param name="assertion">Containing assertion.</param>
        /// <param name="keyIdentifier">The key identifier clause to extract the authorization claims from.</param>
        /// <returns>A claim set representing the key identifier's claims.</returns>
        public virtual ClaimSet ResolveClaimSet(Saml20Assertion assertion, SecurityKeyIdentifier keyIdentifier)
        {
            if (keyIdentifier == null)
            {
                throw new ArgumentNullException("keyIdentifier");
            }

            // Most common case
            RsaKeyIdentifierClause rsaKeyClause;
            // An RSA clause takes priority over an encrypted key clause when both are present.
            if (keyIdentifier.TryFind<RsaKeyIdentifierClause>(out rsaKeyClause))
            {
                return new DefaultClaimSet(Claim.CreateRsaClaim(rsaKeyClause.Rsa));
            }

            // This is for sure attached to a encryptedkey, however unlikely
            EncryptedKeyIdentifierClause encryptedKeyClause;
            if (keyIdentifier.TryFind<EncryptedKeyIdentifierClause>(out encryptedKeyClause))
            {
                // The claim is a hash over the encrypted key bytes as carried in the clause.
                return new DefaultClaimSet(Claim.CreateHashClaim(encryptedKeyClause.GetBuffer()));
            }

            return null;
        }

        /// <summary>
        /// Extracts the identity from the key identifier clause or security token.
        /// </summary>
        /// <param name="assertion">Containing assertion.</param>
        /// <param name="token">The security token to extract the authorization claims from.</param>
        /// <returns>A claim set representing the key identifier's claims.</returns>
        public virtual IIdentity ResolveIdentity(Saml20Assertion assertion, SecurityToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            for (int i = 0; i < this.supportingAuthenticators.Count; i++)
            {
                // An authenticator that can validate the token but exposes no Identities property
                // is skipped and the next one tried.
                if (this.supportingAuthenticators[i].CanValidateToken(token))
                {
                    ReadOnlyCollection<IAuthorizationPolicy> policies = this.supportingAuthenticators[i].ValidateToken(token);
                    AuthorizationContext ctx = AuthorizationContext.CreateDefaultAuthorizationContext(policies);
                    if (ctx.Properties.ContainsKey("Identities"))
                    {
                        return ((IList<IIdentity>)ctx.Properties["Identities"])[0];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the identity from the key identifier clause or security token.
        /// </summary>
        /// <param name="assertion">Containing assertion.</param>
        /// <param name="keyIdentifier">The key identifier clause to extract the authorization claims from.</param>
        /// <returns>A claim set representing the key identifier's claims.</returns>
        public virtual IIdentity ResolveIdentity(Saml20Assertion assertion, SecurityKeyIdentifier keyIdentifier)
        {
            if (keyIdentifier == null)
            {
                throw new ArgumentNullException("keyIdentifier");
            }

            // Most common case
            RsaKeyIdentifierClause rsaClause;
            if (keyIdentifier.TryFind<RsaKeyIdentifierClause>(out rsaClause))
            {
                // The identity name is the public RSA key's XML form; private parameters are
                // excluded by the false argument.
                return new GenericIdentity(rsaClause.Rsa.ToXmlString(false), this.GetType().Name);
            }

            return null;
        }
    }
}
