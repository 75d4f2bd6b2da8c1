using System.ServiceModel.Description;
using System.IdentityModel.Selectors;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Defines the class that extends the <see cref="ServiceCredentials"/> to 
    /// include specific SAML20 Security Token Manager instance.
    /// </summary>
    public class Saml20ServiceCredentials : ServiceCredentials
    {
        private Saml20Serializer samlSerializer;

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20ServiceCredentials"/> class.
        /// </summary>
        public Saml20ServiceCredentials()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Saml20ServiceCredentials"/> class.
        /// </summary>
        /// <param name="other">Another instance of the <see cref="Saml20ServiceCredentials"/> class.</param>
        private Saml20ServiceCredentials(Saml20ServiceCredentials other)
            : base(other)
        {
            this.samlSerializer = other.samlSerializer;
        }

        /// <summary>
        /// Returns the <see cref="SecurityTokenManager"/> used by the service or client to issue and validate security tokens.
        /// </summary>
        /// <returns>The Saml20 <see cref="SecurityTokenManager"/> implementation for the service.</returns>
        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            // Each call returns a new manager bound to this credentials instance, so later changes
            // to SamlSerializer are visible to it.
            return new Saml20SecurityTokenManager(this);
        }

        /// <summary>
        /// Overrides the ServiceCredentials.CloneCore(). Copies core implementation
        /// from other <see cref="Saml20ServiceCredentials"/> instance.
        /// </summary>
        /// <returns>A new instance of this object</returns>
        protected override ServiceCredentials CloneCore()
        {
            // The copy constructor copies the base state and the samlSerializer field.
            return new Saml20ServiceCredentials(this);
        }

        /// <summary>
        /// Gets or sets the Saml20 serializer that must be used to read/write header.
        /// </summary>
        public Saml20Serializer SamlSerializer
        {
            get
            {
                // Created lazily on first read, so a default serializer is always returned unless
                // a custom one has been assigned. Assigning null makes the next read create a
                // fresh default.
                if (samlSerializer == null)
                {
                    samlSerializer = new Saml20Serializer();
                }

                return samlSerializer;
            }
            set
            {
                samlSerializer = value;
            }
        }
    }
}
