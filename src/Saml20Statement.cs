using System.Xml;
using System.Collections.Generic;
using System.Security.Principal;
using System.IdentityModel.Selectors;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// This object is an abstract base class of the various SAML statements.
    /// </summary>
    public abstract class Saml20Statement
    {
        /// <summary>
        /// Implementations freeze their collections and flags; after this call setters throw.
        /// </summary>
        public abstract void MakeReadOnly();
        
        /// <summary>
        /// Deserializes the XML stream to a SAML statement.
        /// </summary>
        /// <param name="reader">Reads the SAML statement from a large XML data source.</param>
        /// <param name="serializer"></param>
        /// <param name="keyInfoSerializer"></param>
        /// <param name="outOfBandTokenResolver"></param>
        public abstract void ReadXml(XmlReader reader, Saml20Serializer serializer, SecurityTokenSerializer keyInfoSerializer, SecurityTokenResolver outOfBandTokenResolver);
        
        /// <summary>
        /// Writes the SAML Statement to the XML stream.
        /// </summary>
        /// <param name="writer">To which the SAML statment is written.</param>
        /// <param name="tokenSerializer"></param>
        public abstract void WriteXml(XmlWriter writer, SecurityTokenSerializer tokenSerializer);

        /// <summary>
        /// Creates the policy for the given statment type.
        /// </summary>
        /// <param name="issuer">The issuer of the SAML token.</param>
        /// <param name="assertion"></param>
        /// <param name="tokenAuthenticator"></param>
        /// <returns>user principal containing the claims for the subject of the SAML token.</returns>
        public abstract IAuthorizationPolicy CreatePolicy(ClaimSet issuer, Saml20Assertion assertion, Saml20SecurityTokenAuthenticator tokenAuthenticator);

        /// <summary>
        /// Creates the policy of a statement: the subject key claim sets, then the statement's own
        /// claim sets if it has any, and the subject's primary identity, none without a subject.
        /// </summary>
        protected static IAuthorizationPolicy CreateSubjectPolicy(ClaimSet issuer, Saml20Assertion assertion, Saml20SecurityTokenAuthenticator tokenAuthenticator, params ClaimSet[] statementClaimSets)
        {
            List<ClaimSet> claimSets = new List<ClaimSet>();
            IIdentity primaryIdentity = null;
            if (assertion.Subject != null)
            {
                // The primary identity is found while the key claim sets are extracted.
                claimSets.AddRange(assertion.Subject.ExtractSubjectKeyClaimSet(assertion, tokenAuthenticator));
                primaryIdentity = assertion.Subject.PrimaryIdentity;
            }
            claimSets.AddRange(statementClaimSets);
            return new UnconditionalPolicy(primaryIdentity, issuer, claimSets);
        }
    }
}
