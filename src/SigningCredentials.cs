using System;
using System.IdentityModel.Tokens;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Defines a SigningCredentials class that stores the keys information.
    /// </summary>
    public class SigningCredentials
    {
        #region Member variables 

        private string digestAlgorithm;

        private string signatureAlgorithm;

        private SecurityKey signingKey;

        private SecurityKeyIdentifier signingKeyIdentifier;

        #endregion 

        #region Constructor 

        /// <summary>
        /// Initializes a new instance of the <see cref="SigningCredentials"/> class.
        /// </summary>
        /// <param name="signingKey"></param>
        /// <param name="signatureAlgorithm"></param>
        /// <param name="digestAlgorithm"></param>
        /// <param name="signingKeyIdentifier"></param>
        public SigningCredentials(SecurityKey signingKey, string signatureAlgorithm, string digestAlgorithm, SecurityKeyIdentifier signingKeyIdentifier)
        {
            // The key and both algorithm names are required. The key identifier may be null.
            if (signingKey == null)
                throw new ArgumentNullException("signingKey");

            if (signatureAlgorithm == null)
                throw new ArgumentNullException("signatureAlgorithm");

            if (digestAlgorithm == null)
                throw new ArgumentNullException("digestAlgorithm");

            this.signingKey = signingKey;
            this.signatureAlgorithm = signatureAlgorithm;
            this.digestAlgorithm = digestAlgorithm;
            this.signingKeyIdentifier = signingKeyIdentifier;
        }

        #endregion    

        #region Properties

        /// <summary>
        /// Gets the digest algorithm.
        /// </summary>
        /// <value>The digest algorithm.</value>
        public string DigestAlgorithm
        {
            get { return digestAlgorithm; }
        }

        /// <summary>
        /// Gets the signature algorithm.
        /// </summary>
        /// <value>The signature algorithm.</value>
        public string SignatureAlgorithm
        {
            get { return signatureAlgorithm; }
        }

        /// <summary>
        /// Gets the signing key.
        /// </summary>
        /// <value>The signing key.</value>
        public SecurityKey SigningKey
        {
            get { return signingKey; }
        }

        /// <summary>
        /// Gets the signing key identifier.
        /// </summary>
        /// <value>The signing key Identifier.</value>
        public SecurityKeyIdentifier SigningKeyIdentifier
        {
            get { return signingKeyIdentifier; }
        }

        #endregion Properties
    }
}
