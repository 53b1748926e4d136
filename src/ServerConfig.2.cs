using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia
{
    public class ServerConfig
    {
        private const string Key_Preferred_Servers = "TellevexServers.preferred";
        private const string Key_Whitelist_Servers = "TellevexServers.whitelist";
        private const string Key_Further_Servers = "TellevexServers.further";

        public string PreferredServer { get; }
        public IList<string> WhitelistServers { get; }
        public IList<string> Servers { get; }

        /// <summary>
        /// Preferred and whitelist entries must be present and non-empty; the further entry may be
        /// absent, in which case it is null and ignored.
        /// </summary>
        public static ServerConfig Create(Dictionary<string, string[]> parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));
            List<string> ret = new List<string>();
            if (!parameters.TryGetValue(Key_Preferred_Servers, out var preferred))
                throw new ArgumentException("Parameter TellevexServers.preferred is missing");
            if (preferred == null || preferred.Length < 1)
                throw new ArgumentException("Parameter TellevexServers.preferred cannot be empty");

            if (!parameters.TryGetValue(Key_Whitelist_Servers, out var whitelist))
                throw new ArgumentException("Parameter TellevexServers.whitelist is missing");
            if (whitelist == null || whitelist.Length < 1)
                throw new ArgumentException("Parameter TellevexServers.whitelist cannot be empty");

            parameters.TryGetValue(Key_Further_Servers, out var further);
            return new ServerConfig(preferred, whitelist, further);
        }


        public ServerConfig(string[] preferred, string[] whitelist, string[] further)
        {
            // Only the first preferred entry must be non-empty, since it becomes PreferredServer;
            // later empty entries are skipped by the merge.
            if ((preferred == null) || (preferred.Length == 0) || (string.IsNullOrEmpty(preferred[0])))
                throw new ArgumentNullException("preferred cannot be empty!");
            if ((whitelist == null) || (whitelist.Length == 0))
                throw new ArgumentNullException("whitelist cannot be empty!");
            // Merge order is preferred, then whitelist, then further, keeping the first
            // occurrence. For example preferred [a], whitelist [b,a], further [c,b] gives Servers
            // [a,b,c].
            var joinedServers = new List<string>();
            AddNotContained(joinedServers, preferred);
            AddNotContained(joinedServers, whitelist);
            AddNotContained(joinedServers, further);

            this.PreferredServer = preferred.First();
            // The whitelist is kept as given, including duplicates or empty entries, unlike the
            // merged Servers list.
            this.WhitelistServers = whitelist.ToList().AsReadOnly();
            this.Servers = joinedServers.AsReadOnly();
        }

        private static void AddNotContained(List<string> joinedServers, IList<string> addServers)
        {
            if (addServers != null)
            {
                foreach (var addItem in addServers)
                {
                    // Contains makes the merge quadratic, which is acceptable for short server
                    // lists; matching is case-sensitive.
                    if ((!string.IsNullOrEmpty(addItem)) && (!joinedServers.Contains(addItem)))
                        joinedServers.Add(addItem);
                }
            }
        }
    }
}
