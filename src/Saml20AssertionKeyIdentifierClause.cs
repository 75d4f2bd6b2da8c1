using System.IdentityModel.Tokens;


namespace MinoTia.Security.Saml20 {
    /// <summary>
    /// Provides an SecurityKeyIdentifierClause that represents a Saml20 Assertion key identifier.
    /// </summary>
    public class Saml20AssertionKeyIdentifierClause : SecurityKeyIdentifierClause{
        private string assertionID;
        /// <summary>
        /// Creates an instance of Saml20AssertionKeyIdentifierClause.
        /// </summary>
        /// <param name="assertionID">Specifies the assertionID.</param>
        public Saml20AssertionKeyIdentifierClause(string assertionID) : base(null){
            // No key data goes to the base class, and the clause identifies an assertion only by
            // its ID.
            this.assertionID = assertionID;
        }
        /// <summary>
        /// Gets the assertionID of the assertion that this reference represents.
        /// </summary>
        public string AssertionID{
            get { return this.assertionID; }
        }
        #region SecurityKeyIdentifierClause Members
        /// <summary>
        /// Returns a boolean indicating if the specified SecurityKeyIdentifierClause represents the same Assertion.
        /// </summary>
        public override bool Matches(SecurityKeyIdentifierClause keyIdentifierClause){
            Saml20AssertionKeyIdentifierClause that = keyIdentifierClause as Saml20AssertionKeyIdentifierClause;
            // Only another Saml20AssertionKeyIdentifierClause can match. Any other clause type, or
            // null, returns false.
            return object.ReferenceEquals(this, that) || (that != null && this.Matches(that.AssertionID));
        }
        /// <summary>
        /// Returns true if the current ID matches the key identifier.
        /// </summary>
        public bool Matches(string id){
            // The comparison is ordinal and case-sensitive, and a null ID matches a clause created
            // with a null ID.
            return this.assertionID == id;
        }
        #endregion
    }
}
