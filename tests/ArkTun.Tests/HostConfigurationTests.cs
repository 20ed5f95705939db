/*
 * These tests cover Host.SafeConfiguration, which takes a configuration JSON string and a state
 * folder and returns the rewritten JSON. A log output file is dropped. An absolute local rule-set
 * path is moved into the state folder, keeping its file name, while a relative path is left alone.
 * A cache file entry is added under the state folder. Path fields it does not accept, a non-object
 * root or a relative state folder throw IOException with a code message.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using ArkTunHostImplementation;
using Xunit;

namespace ArkTun.Tests
{
    public class HostConfigurationTests
    {
        /// <summary>
        /// A rooted path; the refusal test passes the bare "state" to trigger the relative-folder
        /// code.
        /// </summary>
        private static readonly string State = Path.Combine(Path.GetTempPath(), "state");

        [Fact]
        public void SafeConfigurationRedirectsHostPathsIntoTheStateFolder()
        {
            // One rule set has an absolute path ("C:/bypass.json") and one a relative path
            // ("geo.srs"), so both outcomes are checked in one call.
            var source = "{\"log\":{\"output\":\"x.log\",\"level\":\"debug\"},\"route\":{\"rule_set\":[" +
                "{\"tag\":\"bypass-list\",\"type\":\"local\",\"path\":\"C:/bypass.json\"}," +
                "{\"tag\":\"geo\",\"type\":\"local\",\"path\":\"geo.srs\"}]}}";
            var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                Host.SafeConfiguration(source, State));
            Assert.False(((Dictionary<string, object>)root["log"]).ContainsKey("output"));
            var sets = (IList)((Dictionary<string, object>)root["route"])["rule_set"];
            Assert.Equal(Path.Combine(State, "bypass.json"), ((Dictionary<string, object>)sets[0])["path"]);
            Assert.Equal("geo.srs", ((Dictionary<string, object>)sets[1])["path"]);
            // The input has no "experimental" section, so the cache file entry must have been
            // added by SafeConfiguration.
            var cache = (Dictionary<string, object>)((Dictionary<string, object>)root["experimental"])["cache_file"];
            Assert.Equal(Path.Combine(State, "cache.db"), cache["path"]);
        }

        /// <summary>
        /// For a refused path field the message names it, with "[]" marking an array element. A DNS
        /// server path is refused for the "udp" type, and for "https" when it starts with two
        /// slashes.
        /// </summary>
        [Theory]
        [InlineData("{\"experimental\":{\"clash_api\":{\"external_ui\":\"ui\"}}}", true, "TUN_UNTRUSTED_CONFIG_PATH:experimental.clash_api.external_ui")]
        [InlineData("{\"inbounds\":[{\"cache_path\":\"x\"}]}", true, "TUN_UNTRUSTED_CONFIG_PATH:inbounds[].cache_path")]
        [InlineData("{\"dns\":{\"servers\":[{\"type\":\"udp\",\"path\":\"/dns-query\"}]}}", true, "TUN_UNTRUSTED_CONFIG_PATH:dns.servers[].path")]
        [InlineData("{\"dns\":{\"servers\":[{\"type\":\"https\",\"path\":\"//other/dns\"}]}}", true, "TUN_UNTRUSTED_CONFIG_PATH:dns.servers[].path")]
        [InlineData("[1,2]", true, "TUN_UNTRUSTED_CONFIG_JSON")]
        [InlineData("{}", false, "TUN_UNTRUSTED_CONFIG_STATE")]
        public void SafeConfigurationRefuses(string source, bool rootedState, string code)
        {
            var exception = Assert.Throws<IOException>(() =>
                Host.SafeConfiguration(source, rootedState ? State : "state"));
            Assert.Equal(code, exception.Message);
        }
    }
}
