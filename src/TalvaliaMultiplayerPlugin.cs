/*
 * Shows the multiplayer panel and passes its clicks to a TalvaliaNetworkRuntime. Awake creates the
 * runtime and every OnGUI pass reads it, so Awake has to run before the first pass, and OnDestroy
 * stops it. Each pass draws the window through DrawWindow. The window shows status lines from the
 * runtime and the world bridge, then text fields whose values are kept in this class between
 * passes, then buttons that call the runtime with those values.
 */
using BepInEx;
using UnityEngine;

namespace AlreTix
{
    [BepInPlugin("alretix.talvalia.multiplayer", "TalvaliaMultiplayer", "0.9.0")]
    public sealed class TalvaliaMultiplayerPlugin : BaseUnityPlugin
    {
        private TalvaliaNetworkRuntime _runtime;
        private Rect _windowRect = new Rect(20, 20, 460, 640);
        private string _playerName = "Player";
        private string _hostAddress = "127.0.0.1";
        private string _portText = "7777";
        private string _chatText = string.Empty;
        private string _worldKind = "command";
        private string _worldPayload = string.Empty;

        private void Awake()
        {
            _runtime = new TalvaliaNetworkRuntime(Logger);
        }

        private void OnDestroy()
        {
            _runtime.Stop();
        }

        private void OnGUI()
        {
            // Window returns the rectangle, which is stored back so the window's position and size
            // carry over to the next pass.
            _windowRect = GUILayout.Window(7351, _windowRect, DrawWindow, "Talvalia Multiplayer");
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label("status: " + _runtime.Status);
            GUILayout.Label("ping: " + _runtime.PingText + " / players: " + _runtime.PeerCount);
            GUILayout.Label("world: " + _runtime.WorldSyncText);
            GUILayout.Label("last command: " + TalvaliaWorldSyncBridge.LastCommandText);
            GUILayout.Label(_runtime.PlayerListText);

            // The GUILayout here numbers text fields and buttons in drawing order: name 1, host 2,
            // port 3, Host 4, Connect 5, Test connection 6, Stop 7. The tests click by these
            // numbers, so adding or moving a control shifts every number after it.
            GUILayout.BeginHorizontal();
            GUILayout.Label("name");
            _playerName = GUILayout.TextField(_playerName);
            GUILayout.Label("host");
            _hostAddress = GUILayout.TextField(_hostAddress);
            GUILayout.Label("port");
            _portText = GUILayout.TextField(_portText);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            int port;
            // The button is checked first, so the port is parsed, and any parse error logged, only
            // when the button is clicked.
            if (GUILayout.Button("Host") && TryGetPort(out port))
            {
                _runtime.StartHost(port, _playerName);
            }

            if (GUILayout.Button("Connect") && TryGetPort(out port))
            {
                _runtime.StartClient(_hostAddress, port, _playerName);
            }

            if (GUILayout.Button("Test connection") && TryGetPort(out port))
            {
                _runtime.TestConnection(_hostAddress, port);
            }

            if (GUILayout.Button("Stop"))
            {
                _runtime.Stop();
            }

            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("chat");
            _chatText = GUILayout.TextField(_chatText);
            if (GUILayout.Button("Send"))
            {
                _runtime.SendChat(_playerName, _chatText);
                // The field is cleared after sending, so the next pass shows an empty chat field.
                _chatText = string.Empty;
            }

            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("world");
            _worldKind = GUILayout.TextField(_worldKind);
            _worldPayload = GUILayout.TextField(_worldPayload);
            if (GUILayout.Button("Send"))
            {
                _runtime.SendLocalWorldCommand(_worldKind, _worldPayload);
            }

            GUILayout.EndHorizontal();

            if (GUILayout.Button("Request / send save"))
            {
                _runtime.RequestOrSendSave();
            }

            GUILayout.Label(_runtime.GetLogText());
        }

        private bool TryGetPort(out int port)
        {
            if (int.TryParse(_portText, out port))
            {
                return true;
            }

            // The message goes to the runtime's log, which the panel shows through GetLogText on
            // the next pass. The port is then 0 and the caller does not use it.
            _runtime.AddUiLog("port is not a number: " + _portText);
            return false;
        }
    }
}
