using System.IdentityModel.Tokens;

namespace MinoTia.Security.Saml20 {
    /// <summary>
    /// Specifies parameters controlling how a SAML token is encrypted.
    /// </summary>
    public class EncryptionParameters{
        /// <summary>
        /// All fields are set only by the constructor and exposed through getters, so an instance
        /// cannot change once it is built.
        /// </summary>
        private string encryptionAlgorithm;
        private int encryptionKeySize;
        private SecurityToken wrappingToken;
        private SecurityKeyIdentifier wrappingTokenIdentifier;
        private string encryptedKeyAlgorithm;
        /// <summary>
        /// Creates an instance using the specified parameters.
        /// </summary>
        public EncryptionParameters(string encryptionAlgorithm, int encryptionKeySize,
            SecurityToken wrappingToken, SecurityKeyIdentifier wrappingTokenIdentifier, string encryptedKeyAlgorithm){
            // Null and empty are both rejected for the two algorithm strings, while the two token
            // arguments only need to be non-null.
            if (string.IsNullOrEmpty(encryptionAlgorithm)) {
                throw new System.ArgumentException("encryptionAlgorithm");
            }
            // Only a lower bound is enforced. Any size of 32 or more is accepted, with no check
            // against the chosen algorithm.
            if (encryptionKeySize < 32) {
                throw new System.ArgumentException("Invalid Key Size.");
            }
            if (wrappingToken == null){
                throw new System.ArgumentNullException("wrappingToken");
            }
            if (wrappingTokenIdentifier == null){
                throw new System.ArgumentNullException("wrappingTokenIdentifier");
            }
            if (string.IsNullOrEmpty(encryptedKeyAlgorithm)){
                throw new System.ArgumentException("encryptedKeyAlgorithm");
            }

            this.encryptionAlgorithm = encryptionAlgorithm;
            this.encryptionKeySize = encryptionKeySize;
            this.wrappingToken = wrappingToken;
            this.wrappingTokenIdentifier = wrappingTokenIdentifier;
            this.encryptedKeyAlgorithm = encryptedKeyAlgorithm;
        }
        /// <summary>
        /// Specifies the algorithm with which to encrypt the SAML token.
        /// </summary>
        public string EncryptionAlgorithm {
            get { return this.encryptionAlgorithm; }
        }
        /// <summary>
        /// Specifies the bit size of the key algorithm.
        /// </summary>
        public int EncryptionKeySize{
            get { return this.encryptionKeySize; }
        }
        /// <summary>
        /// Specifies the SecurityToken object with which to encrypt the key for encrypting the SAML token. Cannot be nulls.
        /// </summary>
        public SecurityToken WrappingToken{
            get { return this.wrappingToken; }
        }
        /// <summary>
        /// Specifies the SecurityToken unique identitifier.
        /// </summary>
        public SecurityKeyIdentifier WrappingTokenIdentifier {
            get { return this.wrappingTokenIdentifier; }
        }
        /// <summary>
        /// Specifies the algorithm of the key for encrypting the SAML token.
        /// </summary>
        public string EncryptedKeyAlgorithm {
            get { return this.encryptedKeyAlgorithm; }
        }
    }
}
