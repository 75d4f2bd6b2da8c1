// Stand-in for the host: .NET's default token resolver unwraps an xenc:EncryptedKey with the key
// of the token that the clause names; Mono's only matches clauses against its tokens. This
// resolver wraps the one that Saml20SecurityTokenManager hands out, asks it first, and unwraps
// an EncryptedKey clause itself where that resolver finds no key for it.
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace MinoTia.Security.Saml20.Stubs
{
    public class UnwrappingTokenResolver : SecurityTokenResolver
    {
        private readonly SecurityTokenResolver inner;

        public UnwrappingTokenResolver(SecurityTokenResolver inner)
        {
            this.inner = inner;
        }

        protected override bool TryResolveTokenCore(SecurityKeyIdentifier keyIdentifier, out SecurityToken token)
        {
            return this.inner.TryResolveToken(keyIdentifier, out token);
        }

        protected override bool TryResolveTokenCore(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityToken token)
        {
            return this.inner.TryResolveToken(keyIdentifierClause, out token);
        }

        protected override bool TryResolveSecurityKeyCore(SecurityKeyIdentifierClause keyIdentifierClause, out SecurityKey key)
        {
            if (this.inner.TryResolveSecurityKey(keyIdentifierClause, out key))
            {
                return true;
            }

            EncryptedKeyIdentifierClause encryptedKey = keyIdentifierClause as EncryptedKeyIdentifierClause;
            if (encryptedKey == null || encryptedKey.EncryptingKeyIdentifier == null)
            {
                return false;
            }

            foreach (SecurityKeyIdentifierClause wrappingClause in encryptedKey.EncryptingKeyIdentifier)
            {
                SecurityKey wrappingKey;
                if (this.TryResolveSecurityKey(wrappingClause, out wrappingKey))
                {
                    key = new InMemorySymmetricSecurityKey(wrappingKey.DecryptKey(encryptedKey.EncryptionMethod, encryptedKey.GetEncryptedKey()));
                    return true;
                }
            }

            return false;
        }
    }
}
