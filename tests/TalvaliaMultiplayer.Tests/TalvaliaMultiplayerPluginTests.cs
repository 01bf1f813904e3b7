/*
 * Drives the panel through GUILayout passes, where control 3 is the port field and control 4 is
 * the Host button.
 */
using UnityEngine;
using Xunit;

namespace AlreTix
{
    public sealed class TalvaliaMultiplayerPluginTests
    {
        [Fact]
        public void HostButtonStartsServerOnlyForNumericPort()
        {
            TalvaliaMultiplayerPlugin plugin = new TalvaliaMultiplayerPlugin();
            plugin.SendMessage("Awake");

            // Typing "abc" and clicking Host must leave the runtime idle and log the parse error.
            // A free numeric port then starts the server.
            GUILayout.RunPass(plugin, 3, "abc");
            GUILayout.RunPass(plugin, 4, null);
            string panel = GUILayout.RunPass(plugin, 0, null);
            Assert.Contains("status: idle", panel);
            Assert.Contains("port is not a number: abc", panel);

            int port = TalvaliaNetworkRuntimeTests.FreePort();
            GUILayout.RunPass(plugin, 3, port.ToString());
            GUILayout.RunPass(plugin, 4, null);
            Assert.Contains("status: server running on port " + port, GUILayout.RunPass(plugin, 0, null));
            plugin.SendMessage("OnDestroy");
        }
    }
}
