using System;
using System.Collections.Generic;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Security.Principal;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// An authorization policy that always grants its claim sets and, when it has one, the
    /// primary identity of the subject.
    /// </summary>
    public class UnconditionalPolicy : IAuthorizationPolicy
    {
        private readonly string id = string.Concat("policy_", Guid.NewGuid().ToString());
        private readonly IIdentity primaryIdentity;
        private readonly ClaimSet issuer;
        private readonly List<ClaimSet> claimSets;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnconditionalPolicy"/> class.
        /// </summary>
        /// <param name="primaryIdentity">The identity of the subject; may be null.</param>
        /// <param name="issuer">The issuer of the claim sets.</param>
        /// <param name="claimSets">The claim sets that the policy grants.</param>
        public UnconditionalPolicy(IIdentity primaryIdentity, ClaimSet issuer, List<ClaimSet> claimSets)
        {
            if (claimSets == null)
            {
                throw new ArgumentNullException("claimSets");
            }

            this.primaryIdentity = primaryIdentity;
            this.issuer = issuer;
            this.claimSets = claimSets;
        }

        /// <summary>
        /// Gets the unique ID of this policy.
        /// </summary>
        public string Id
        {
            get { return this.id; }
        }

        /// <summary>
        /// Gets the issuer of the claim sets.
        /// </summary>
        public ClaimSet Issuer
        {
            get { return this.issuer; }
        }

        /// <summary>
        /// Adds the claim sets to the context, and the identity to its "Identities" property.
        /// </summary>
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            foreach (ClaimSet claimSet in this.claimSets)
            {
                evaluationContext.AddClaimSet(this, claimSet);
            }

            if (this.primaryIdentity != null)
            {
                object identities;
                if (!evaluationContext.Properties.TryGetValue("Identities", out identities))
                {
                    identities = new List<IIdentity>();
                    evaluationContext.Properties["Identities"] = identities;
                }

                ((List<IIdentity>)identities).Add(this.primaryIdentity);
            }

            return true;
        }
    }
}
