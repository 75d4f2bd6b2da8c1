// Stand-in for the host: WCF evaluates the policies of a validated token into an evaluation
// context, and Mono's default one takes a single claim set per policy. This context takes as
// many as a policy adds, and evaluates the policies it is given, as the host would.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;

namespace MinoTia.Security.Saml20.Stubs
{
    public class PolicyEvaluationContext : EvaluationContext
    {
        private readonly List<ClaimSet> claimSets = new List<ClaimSet>();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private int generation;

        public PolicyEvaluationContext(IEnumerable<IAuthorizationPolicy> policies)
        {
            foreach (IAuthorizationPolicy policy in policies)
            {
                object state = null;
                policy.Evaluate(this, ref state);
            }
        }

        public override ReadOnlyCollection<ClaimSet> ClaimSets
        {
            get { return this.claimSets.AsReadOnly(); }
        }

        public override int Generation
        {
            get { return this.generation; }
        }

        public override IDictionary<string, object> Properties
        {
            get { return this.properties; }
        }

        public override void AddClaimSet(IAuthorizationPolicy policy, ClaimSet claimSet)
        {
            this.claimSets.Add(claimSet);
            this.generation++;
        }

        // The policies of a SAML token record no expiry; nothing here reads one.
        public override void RecordExpirationTime(DateTime expirationTime)
        {
        }
    }
}
