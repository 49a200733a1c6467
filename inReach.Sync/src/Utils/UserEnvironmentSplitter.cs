using System;

namespace inReach.Sync.Utils
{
    /// <summary>
    /// Splits the package token into 3 parts: name, domain, environment
    /// </summary>
    public class UserEnvironmentSplitter
    {
        /// <summary>
        /// Splits "name@domain:env" into a username and an environment; e.g. "bob@site:test" gives
        /// Username "bob@site" and Environment "test".
        /// </summary>
        public UserEnvironmentSplitter(string toSplit)
        {
            _parts = Split(toSplit);
        }

        Parts Split(string toSplit)
        {
            string trimmed = (String.IsNullOrWhiteSpace(toSplit)) ? string.Empty : toSplit.Trim();
            Parts res = new Parts {Name = trimmed, Domain = string.Empty, Environment = string.Empty};

            // Split name from the domain+environment
            string[] nameAndDomain = trimmed.Split(new[] {'@'});
            // With no '@', or more than one, the whole trimmed token is kept as Name with an empty
            // domain and environment.
            if(nameAndDomain.Length < 2) return res;
            if (nameAndDomain.Length != 2) return res;

            res.Name = nameAndDomain[0].Trim();
 
            // Split the domain from the environment
            string[] domainAndEnvironment = nameAndDomain[1].Split(new[] { ':' });
            res.Domain = domainAndEnvironment[0].Trim();

             // If the the environment was supplied, then grab it.
             if(domainAndEnvironment.Length > 1)
                res.Environment = String.Join(":", domainAndEnvironment, 1, domainAndEnvironment.Length - 1).Trim();
             else
                 // Hack alert! If there is no environment, see if the domain inherantly has it. 
                 // This occurs when having forward and loopback on same laptop (test, local) 
                 if (!String.IsNullOrWhiteSpace(res.Domain))
                 {
                     // If the domain has an environment as the last portion.
                     string[] envs = new[] { "-test", "-dev", "-int", "-local" };
                     foreach (string env in envs)
                     {
                         // Only a suffix at the end of the domain counts, and the domain is cut by
                         // its length, e.g. "site-dev" becomes "site" with environment "dev".
                         // The environment was found by the domain of the string.
                         if(res.Domain.EndsWith(env, StringComparison.InvariantCultureIgnoreCase))
                         {
                             // Get the environment and fix the domain.
                             int envTestLen = env.Length;
                             int domainLast = res.Domain.Length;
                             res.Domain = res.Domain.Substring(0, domainLast - envTestLen);
                             res.Environment = env.Substring(1);

                             break;
                         }
                     }
                 }

            return res;
        }

        public string Username
        {
            get
            {
                // Without a domain the bare name is returned, with no trailing '@'.
                return (_parts.Domain.Length == 0) ? _parts.Name : _parts.Name + "@" + _parts.Domain;
            }
        }

        public string Environment
        {
            get
            {
                return _parts.Environment;
            }
        }

        private Parts _parts;
        private struct Parts
        {
            internal string Name { get; set; }
            internal string Domain { get; set; }
            internal string Environment { get; set; }
        }
    }
}
