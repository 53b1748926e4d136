using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldeLia
{
    /// <summary>
    /// Servers to be communicated
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// Parameter names expected in the dictionary passed to Create.
        /// </summary>
        private const string Key_Preferred_Servers = "TellevexServers.preferred";
        private const string Key_Whitelist_Servers = "TellevexServers.whitelist";
        private const string Key_Further_Servers = "TellevexServers.further";

        /// <summary>
        /// Prefered server
        /// </summary>
        public string PreferredServer { get; }

        /// <summary>
        /// Servers that are in the whitelist category
        /// </summary>
        public IList<string> WhitelistServers { get; }

        /// <summary>
        /// Servers that are in any category
        /// </summary>
        public IList<string> Servers { get; }

        /// <summary>
        /// Check Dictionary for values and create a Server Configuration object
        /// </summary>
        /// <param name="parameters">parameters to look for</param>
        /// <returns></returns>
        public static ServerConfig Create(Dictionary<string, string[]> parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // Preferred and whitelist must be present with at least one entry. Further is optional
            // and may be missing or null.
            if (!parameters.TryGetValue(Key_Preferred_Servers, out string[] preferred))
            {
                throw new ArgumentException($"Parameter {Key_Preferred_Servers} is missing");
            }
            if (preferred == null || preferred.Length < 1)
            {
                throw new ArgumentException($"Parameter {Key_Preferred_Servers} cannot be empty");
            }

            if (!parameters.TryGetValue(Key_Whitelist_Servers, out string[] whitelist))
            {
                throw new ArgumentException($"Parameter {Key_Whitelist_Servers} is missing");
            }
            if (whitelist == null || whitelist.Length < 1)
            {
                throw new ArgumentException($"Parameter {Key_Whitelist_Servers} cannot be empty");
            }

            parameters.TryGetValue(Key_Further_Servers, out string[] further);

            return new ServerConfig(preferred, whitelist, further);
        }



        /// <summary>
        /// Creates a ServerConfig with required servers (all arrays) and prefrered server
        /// </summary>
        /// <param name="preferred"></param>
        /// <param name="whitelist"></param>
        /// <param name="further"></param>
        public ServerConfig(string[] preferred, string[] whitelist, string[] further)
        {
            // Only the first preferred entry must be non-empty. Later empty entries are dropped
            // when the lists are joined.
            if (preferred == null || preferred.Length == 0 || String.IsNullOrEmpty(preferred[0]))
            {
                throw new ArgumentNullException("preferred cannot be empty!");
            }
            if (whitelist == null || whitelist.Length == 0)
            {
                throw new ArgumentNullException("whitelist cannot be empty!");
            }

            // Order is preferred, then whitelist, then further, and empties and repeats are
            // dropped. Example: preferred ["a"], whitelist ["b","a"], further ["c","b"] gives
            // ["a","b","c"].
            List<string> joinedServers = new List<string>();

            AddNotContained(joinedServers, preferred);
            AddNotContained(joinedServers, whitelist);
            AddNotContained(joinedServers, further);

            // always the first item in the list
            PreferredServer = preferred.First();
            // Copied, so later changes to the array do not show. Unlike Servers, this list keeps
            // duplicates and empty entries.
            WhitelistServers = whitelist.ToList().AsReadOnly();
            Servers = joinedServers.AsReadOnly();
        }

        /// <summary>
        /// Add items in array that are not already contained in list
        /// </summary>
        /// <param name="joinedServers">List to add items to</param>
        /// <param name="addServers">Array with items to add</param>
        private static void AddNotContained(List<string> joinedServers, IList<string> addServers)
        {
            // A null array counts as empty.
            if (addServers != null)
            {
                foreach (var server in addServers)
                {
                    if (!String.IsNullOrEmpty(server) && !joinedServers.Contains(server))
                    {
                        joinedServers.Add(server);
                    }
                }
            }
        }
    }
}
