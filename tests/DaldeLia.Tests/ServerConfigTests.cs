/*
 * Checks how ServerConfig.Create merges the preferred, whitelist and further lists, and that a
 * missing whitelist key throws ArgumentException.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DaldeLia.Tests
{
    public class ServerConfigTests
    {
        [Fact]
        public void CreateMergesTheServersInOrder()
        {
            // Trace: preferred gives "a" (the empty entry is dropped), whitelist adds "b" (its "a"
            // is a duplicate), and further adds "c" (its "b" and null are dropped), so Servers is
            // a, b, c. WhitelistServers keeps b, a as given.
            var config = ServerConfig.Create(new Dictionary<string, string[]>
            {
                ["TellevexServers.preferred"] = new[] { "a", "" },
                ["TellevexServers.whitelist"] = new[] { "b", "a" },
                ["TellevexServers.further"] = new[] { "c", "b", null },
            });

            Assert.Equal("a", config.PreferredServer);
            Assert.Equal(new[] { "b", "a" }, config.WhitelistServers);
            Assert.Equal(new[] { "a", "b", "c" }, config.Servers);
        }

        [Fact]
        public void CreateWithoutWhitelistThrows()
        {
            Assert.Throws<ArgumentException>(() => ServerConfig.Create(new Dictionary<string, string[]>
            {
                ["TellevexServers.preferred"] = new[] { "a" },
            }));
        }
    }
}
