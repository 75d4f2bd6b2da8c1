namespace MinoTia.Security.Saml20
{
    using System;
    using System.IdentityModel.Tokens;
    using System.Collections.ObjectModel;


    /// <summary>
    /// The WSE representation of a Saml20 token.
    /// </summary>
    public class Saml20SecurityToken : SecurityToken
    {
        private Saml20Assertion assertion;
        private Saml20EncryptedAssertion encAssertion;
        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20SecurityToken"/> class.
        /// </summary>
        /// <param name="assertion">The assertion.</param>
        public Saml20SecurityToken(Saml20Assertion assertion)
        {
            this.assertion = assertion;
            // The assertion is frozen so the token's Id, keys and validity cannot change after
            // wrapping; a null assertion throws here.
            this.assertion.MakeReadOnly();
        }

        public Saml20SecurityToken(Saml20EncryptedAssertion encAssertion)
        {
            this.encAssertion = encAssertion;
            // Only the decrypted inner assertion is frozen; exactly one of the two fields is ever
            // set.
            this.encAssertion.Assertion.MakeReadOnly();
        }

        /// <summary>
        /// Gets the assertion.
        /// </summary>
        /// <value>The assertion.</value>
        public Saml20Assertion Assertion
        {
            get
            {
                // Falls back to the encrypted assertion's inner assertion when constructed from an
                // encrypted one.
                if (this.assertion != null)
                    return assertion;
                else
                    return encAssertion.Assertion;
            }
        }

        public Saml20EncryptedAssertion EncryptedAssertion
        {
            get
            {
                if (this.encAssertion != null)
                    return this.encAssertion;
                return null;
            }
        }
        /// <summary>
        /// Determines if this instance can create key identifier clause of the specified type.
        /// </summary>
        /// <typeparam name="T">Type of the requested key identifier clause</typeparam>
        /// <returns>True if this instance can create clause of the specified type, false otherwise.</returns>
        public override bool CanCreateKeyIdentifierClause<T>()
        {
            if (typeof(T) == typeof(Saml20AssertionKeyIdentifierClause))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a key identifier clause of specified type.
        /// </summary>
        /// <typeparam name="T">Type of the requested key identifier clause</typeparam>
        /// <returns>Key identifier clause of the requested type.</returns>
        /// <exception cref="InvalidOperationException">Thrown if clause of the requested type cannot be created - ie requested clause type is unsupported.</exception>
        public override T CreateKeyIdentifierClause<T>()
        {
            if (typeof(T) == typeof(Saml20AssertionKeyIdentifierClause))
            {
                // Tokens are referenced by assertion ID only; no other clause type is produced.
                return new Saml20AssertionKeyIdentifierClause(this.Assertion.AssertionID) as T;
            }

            throw new InvalidOperationException("Unable to create token reference.");
        }

        /// <summary>
        /// Determines if the specified key identifier clause matches this token.
        /// </summary>
        /// <param name="keyIdentifierClause">Key identifier clause to match.</param>
        /// <returns>True if the specified clause matches this token.</returns>
        public override bool MatchesKeyIdentifierClause(SecurityKeyIdentifierClause keyIdentifierClause)
        {
            Saml20AssertionKeyIdentifierClause clause = keyIdentifierClause as Saml20AssertionKeyIdentifierClause;

            return clause != null && clause.Matches(this.Assertion.AssertionID);
        }

        /// <summary>
        /// Gets unique ID of this instance.
        /// </summary>
        public override string Id
        {
            get { return this.Assertion.AssertionID; }
        }

        /// <summary>
        /// Gets security keys.
        /// </summary>
        public override ReadOnlyCollection<SecurityKey> SecurityKeys
        {
            get { return this.Assertion.CryptoList; }
        }

        /// <summary>
        /// Gets the time instance from which on this particular token is valid.
        /// </summary>
        public override DateTime ValidFrom
        {
            get
            {
                if (this.Assertion.Conditions != null)
                {
                    return this.Assertion.Conditions.NotBefore;
                }

                // Without Conditions the token is treated as valid from the earliest time.
                return DateTime.MinValue.ToUniversalTime();
            }
        }

        /// <summary>
        /// Gets the time instance till when this particular token is valid.
        /// </summary>
        public override DateTime ValidTo
        {
            get
            {
                if (this.Assertion.Conditions != null)
                {
                    return this.Assertion.Conditions.NotOnOrAfter;
                }

                // Without Conditions the token never expires by this property.
                return DateTime.MaxValue.ToUniversalTime();
            }
        }
    }
}
