/*
 * Runs a line-based TCP multiplayer link in one of two roles: a host that listens, gives each
 * connected peer its own read thread and pings them all from a heartbeat thread, or a client with
 * a single read thread. Every message is one UTF-8 line of pipe-separated fields, and Escape
 * encodes any pipe inside a field. The host relays chat and world commands to all peers and
 * streams the newest save file as base64 chunks, which a client writes to disk. Status, ping,
 * player list, sync text and a bounded UI log are shared across threads under one lock and read
 * through the public properties. StartHost and StartClient each call Stop first, so one instance
 * holds only one role at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;

namespace AlreTix
{
    /// <summary>
    /// One instance is shared by the caller's thread and every background thread it starts, which
    /// is why the UI-facing state is read and written under _lock.
    /// </summary>
    internal sealed class TalvaliaNetworkRuntime
    {
        /// <summary>
        /// Sent in HELLO and WELCOME; when the versions differ, the host only logs a warning and
        /// keeps the connection.
        /// </summary>
        private const string ProtocolVersion = "0.9.0";
        /// <summary>
        /// Raw bytes per SAVE_CHUNK; base64 turns each full 24576-byte chunk into 32768 characters
        /// of text on the wire.
        /// </summary>
        private const int SaveChunkBytes = 24 * 1024;

        private readonly ManualLogSource _logger;
        /// <summary>
        /// Guards the role flags, status strings, ping, peer list, UI log and world journal; the
        /// socket and writer fields are assigned outside it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Host side only: AcceptLoop adds peers, while a peer's own thread, the timeout sweep and
        /// Stop remove them; broadcasts iterate a copy.
        /// </summary>
        private readonly List<ClientPeer> _peers = new List<ClientPeer>();
        /// <summary>
        /// Capped at 90 lines by AddLog, which drops the oldest first.
        /// </summary>
        private readonly Queue<string> _uiLog = new Queue<string>();
        /// <summary>
        /// The last 512 applied world commands, concatenated by ComputeWorldJournalHash.
        /// </summary>
        private readonly List<string> _worldJournal = new List<string>();

        private TcpListener _listener;
        private TcpClient _client;
        private TextWriter _clientWriter;
        private Thread _acceptThread;
        private Thread _clientThread;
        private Thread _heartbeatThread;
        private bool _running;
        private bool _isHost;
        private bool _isClient;
        /// <summary>
        /// One counter for every message id (ping, chat, list, world, save), so ids are unique
        /// within the process but not numbered per message type.
        /// </summary>
        private int _sequence;
        /// <summary>
        /// Reset by each StartHost and StartClient; a joining peer receives it in SNAPSHOT.
        /// </summary>
        private int _appliedWorldCommands;
        /// <summary>
        /// Client side: the save transfer in progress, if any; each SAVE_BEGIN replaces it.
        /// </summary>
        private IncomingSave _incomingSave;

        /// <summary>
        /// -1 until a pong has been measured, shown as "n/a" by PingText.
        /// </summary>
        private int _lastPingMs = -1;
        private string _hostName = "Host";
        private string _clientName = "Client";
        private string _status = "idle";
        private string _playerListText = "no connections";
        private string _worldSyncText = "ready";

        public TalvaliaNetworkRuntime(ManualLogSource logger)
        {
            _logger = logger;
        }

        public string Status
        {
            get
            {
                lock (_lock)
                {
                    return _status;
                }
            }
        }

        /// <summary>
        /// Most recent round trip measured from any peer's PONG.
        /// </summary>
        public string PingText
        {
            get
            {
                lock (_lock)
                {
                    if (_lastPingMs < 0)
                    {
                        return "n/a";
                    }

                    return _lastPingMs + " ms";
                }
            }
        }

        public string PlayerListText
        {
            get
            {
                lock (_lock)
                {
                    return _playerListText;
                }
            }
        }

        public string WorldSyncText
        {
            get
            {
                lock (_lock)
                {
                    return _worldSyncText;
                }
            }
        }

        /// <summary>
        /// A host counts itself plus its peers; a connected client reports 2, meaning itself and
        /// the host, whatever the number of other clients.
        /// </summary>
        public int PeerCount
        {
            get
            {
                lock (_lock)
                {
                    if (_isHost)
                    {
                        return 1 + _peers.Count;
                    }

                    if (_isClient && _client != null && _client.Connected)
                    {
                        return 2;
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Starts listening on all interfaces and launches the accept and heartbeat threads; any
        /// failure leaves the instance stopped with the error in Status.
        /// </summary>
        public void StartHost(int port, string playerName)
        {
            // Closes any earlier listener, client or peers, so a restart on another port leaves no
            // socket or loop from the previous role.
            Stop();

            try
            {
                _hostName = SafeName(playerName, "Host");
                _listener = new TcpListener(IPAddress.Any, port);
                // Throws a SocketException when the port is already bound; the catch below turns
                // it into a status message.
                _listener.Start();

                // Flags are set before the threads start because AcceptLoop and HostHeartbeatLoop
                // exit at once while IsRunningHost is false.
                _running = true;
                _isHost = true;
                _isClient = false;
                _appliedWorldCommands = 0;
                SetPlayerList(BuildHostPlayerListText());
                SetStatus("server running on port " + port);
                SetWorldSync("host ready");
                AddLog("HOST listening on 0.0.0.0:" + port + " / IP: " + NetworkIpHelper.GetAllIPv4Text());

                // The delegate reads _hostName when the thread begins, and that value is passed on
                // to every peer's WELCOME.
                _acceptThread = new Thread(delegate() { AcceptLoop(_hostName); });
                _acceptThread.IsBackground = true;
                _acceptThread.Name = "TalvaliaMP Host Accept";
                _acceptThread.Start();

                _heartbeatThread = new Thread(HostHeartbeatLoop);
                _heartbeatThread.IsBackground = true;
                _heartbeatThread.Name = "TalvaliaMP Host Heartbeat";
                _heartbeatThread.Start();
            }
            catch (Exception ex)
            {
                // Stop sets the status to "stopped", so the error status has to be written after
                // it to stay visible.
                Stop();
                SetStatus("server error: " + ex.Message);
                AddLog("HOST error: " + ex);
            }
        }

        /// <summary>
        /// Connects synchronously, taking up to 5 seconds, then starts the read thread and sends
        /// HELLO; a failure leaves the instance stopped with the error in Status.
        /// </summary>
        public void StartClient(string host, int port, string playerName)
        {
            Stop();

            try
            {
                if (string.IsNullOrWhiteSpace(host))
                {
                    // An empty host means the loopback address, for a host on the same machine.
                    host = "127.0.0.1";
                }

                _clientName = SafeName(playerName, "Client");
                _appliedWorldCommands = 0;
                _client = new TcpClient();
                // Disables Nagle batching so short lines such as PONG leave at once and the host's
                // ping reading stays close to the real round trip.
                _client.NoDelay = true;

                SetStatus("connecting to " + host + ":" + port);
                SetWorldSync("connecting");
                AddLog("CLIENT connecting to " + host + ":" + port);

                // Throws TimeoutException after 5000 ms or rethrows the connect error; both end in
                // the catch below.
                ConnectWithTimeout(_client, host.Trim(), port, 5000);

                // Flags are set only after the connect succeeds, so IsRunningClient stays false
                // during the attempt.
                _running = true;
                _isHost = false;
                _isClient = true;

                NetworkStream stream = _client.GetStream();
                // Synchronized because both the caller's thread (chat, world, save request) and
                // ClientReadLoop (PONG) write to it; AutoFlush sends each line as soon as it is
                // written.
                _clientWriter = TextWriter.Synchronized(new StreamWriter(stream, Encoding.UTF8)
                {
                    AutoFlush = true
                });

                _clientThread = new Thread(ClientReadLoop);
                _clientThread.IsBackground = true;
                _clientThread.Name = "TalvaliaMP Client Read";
                _clientThread.Start();

                SetStatus("connected to server");
                SetWorldSync("client ready");
                SetPlayerList(_clientName + " (you)\nwaiting for player list...");
                // HELLO must be the first line: the host treats whatever line arrives first as the
                // handshake, and a line without the HELLO prefix leaves the peer named "client".
                _clientWriter.WriteLine("HELLO|" + Escape(_clientName) + "|" + ProtocolVersion);
                AddLog("CLIENT connected");
            }
            catch (Exception ex)
            {
                Stop();
                SetStatus("connection error: " + ex.Message);
                SetWorldSync("offline");
                AddLog("CLIENT error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the role flags under the lock first so every loop sees it is no longer running,
        /// then closes the sockets, which ends any blocked accept or read with an exception that
        /// those loops catch.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                _isHost = false;
                _isClient = false;
                _status = "stopped";
                _worldSyncText = "offline";
                _lastPingMs = -1;
                _playerListText = "no connections";
            }

            // Closes a partly received save file so its handle is released.
            CloseIncomingSave();

            try
            {
                if (_listener != null)
                {
                    // Stopping the listener makes a blocked AcceptTcpClient throw, which
                    // AcceptLoop treats as the signal to exit.
                    _listener.Stop();
                }
            }
            catch
            {
            }

            try
            {
                if (_clientWriter != null)
                {
                    _clientWriter.Close();
                }
            }
            catch
            {
            }

            try
            {
                if (_client != null)
                {
                    _client.Close();
                }
            }
            catch
            {
            }

            // Peer threads also remove themselves in their finally blocks, where List.Remove on a
            // peer already cleared here simply returns false.
            lock (_lock)
            {
                for (int i = 0; i < _peers.Count; i++)
                {
                    try
                    {
                        _peers[i].Client.Close();
                    }
                    catch
                    {
                    }
                }

                _peers.Clear();
            }

            _listener = null;
            _client = null;
            _clientWriter = null;

            AddLog("STOP");
        }

        /// <summary>
        /// A host broadcasts the message itself; a client sends it to the host, which relays it to
        /// every peer, including back to the sender.
        /// </summary>
        public void SendChat(string sender, string message)
        {
            sender = SafeName(sender, "Talvalia");
            // CleanMessage returns empty for null or whitespace, so blank messages stop at the
            // check below.
            message = CleanMessage(message);

            if (message.Length == 0)
            {
                return;
            }

            if (IsRunningHost())
            {
                // The host has no network copy of its own message, so BroadcastChat also writes it
                // to the local log.
                BroadcastChat(sender, message);
                return;
            }

            if (IsRunningClient())
            {
                try
                {
                    TextWriter writer = _clientWriter;
                    if (writer == null)
                    {
                        AddLog("CHAT error: no connection");
                        return;
                    }

                    // Not logged here; the client logs it when the host's relayed CHAT line comes
                    // back through ClientReadLoop.
                    writer.WriteLine("CLIENT_CHAT|" + Escape(message));
                }
                catch (Exception ex)
                {
                    AddLog("CHAT send error: " + ex.Message);
                }

                return;
            }

            AddLog("CHAT: host a server or connect first");
        }

        /// <summary>
        /// World commands are applied in the host's order: a host applies and broadcasts at once,
        /// while a client only sends the command and applies it when the host's APPLY_WORLD comes
        /// back.
        /// </summary>
        public void SendLocalWorldCommand(string kind, string payload)
        {
            kind = CleanToken(kind, "command");
            payload = CleanPayload(payload);

            // A client also takes a sequence number here, but only for the hash; the host assigns
            // the sequence number that is applied.
            int seq = NextSeq();
            string source = IsRunningHost() ? _hostName : _clientName;
            // The hash covers this side's journal plus the new command and travels with it; the
            // code here passes it on to the bridge without comparing it.
            string hash = ComputeWorldJournalHash(kind + ":" + payload + ":" + seq);

            if (IsRunningHost())
            {
                // The host applies first so its journal and counter already include the command by
                // the time peers receive it.
                ApplyWorldCommand(seq, source, kind, payload, hash, true);
                Broadcast("APPLY_WORLD|" + seq + "|" + Escape(source) + "|" + Escape(kind) + "|" + Escape(payload) + "|" + hash);
                return;
            }

            if (IsRunningClient())
            {
                TextWriter writer = _clientWriter;
                if (writer != null)
                {
                    // The client does not apply locally; its own command returns as APPLY_WORLD,
                    // because the host broadcasts to every peer, the sender included.
                    writer.WriteLine("CLIENT_WORLD|" + Escape(kind) + "|" + Escape(payload) + "|" + hash);
                    AddLog("WORLD command sent: " + kind);
                }

                return;
            }

            AddLog("WORLD: not connected");
        }

        /// <summary>
        /// A host pushes its newest save to every connected peer; a client asks the host, which
        /// answers with the SAVE_* sequence.
        /// </summary>
        public void RequestOrSendSave()
        {
            if (IsRunningHost())
            {
                SendLatestSaveToAll();
                return;
            }

            if (IsRunningClient())
            {
                try
                {
                    TextWriter writer = _clientWriter;
                    if (writer != null)
                    {
                        writer.WriteLine("REQUEST_SAVE|" + Escape(_clientName));
                        AddLog("SAVE requested from host");
                        SetWorldSync("save requested");
                    }
                }
                catch (Exception ex)
                {
                    AddLog("SAVE request error: " + ex.Message);
                }

                return;
            }

            AddLog("SAVE: host a server or connect first");
        }

        /// <summary>
        /// Runs on a background thread so the caller is not blocked for up to 3000 ms; it only
        /// opens and closes a TCP connection and sends no protocol lines.
        /// </summary>
        public void TestConnection(string host, int port)
        {
            Thread thread = new Thread(delegate()
            {
                try
                {
                    // A running host at that address accepts this connection like any peer and
                    // then sees it close without a HELLO.
                    AddLog("TEST connecting to " + host + ":" + port);

                    using (TcpClient client = new TcpClient())
                    {
                        ConnectWithTimeout(client, host, port, 3000);
                    }

                    // Overwrites the main status line even while a session is active.
                    SetStatus("port is reachable: " + host + ":" + port);
                    AddLog("TEST OK: port is reachable");
                }
                catch (Exception ex)
                {
                    SetStatus("port is not reachable: " + ex.Message);
                    AddLog("TEST FAIL: " + ex.Message);
                }
            });

            thread.IsBackground = true;
            thread.Name = "TalvaliaMP Test Connection";
            thread.Start();
        }

        /// <summary>
        /// Joins the lines under the lock so the text is a consistent snapshot while other threads
        /// keep adding to the log.
        /// </summary>
        public string GetLogText()
        {
            lock (_lock)
            {
                StringBuilder sb = new StringBuilder();

                foreach (string line in _uiLog)
                {
                    sb.AppendLine(line);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Lets other code write to the same capped UI log and BepInEx logger.
        /// </summary>
        public void AddUiLog(string value)
        {
            AddLog(value);
        }

        /// <summary>
        /// Accepts connections until the host stops; each peer gets a ClientPeer and a dedicated
        /// HostClientLoop thread.
        /// </summary>
        private void AcceptLoop(string hostName)
        {
            while (IsRunningHost())
            {
                try
                {
                    // Blocks until a client connects or Stop closes the listener.
                    TcpClient client = _listener.AcceptTcpClient();
                    client.NoDelay = true;

                    ClientPeer peer = new ClientPeer(client);

                    lock (_lock)
                    {
                        // The peer is listed before its thread sets Writer, so it already counts
                        // in PeerCount, and Broadcast skips it while Writer is still null.
                        _peers.Add(peer);
                    }

                    Thread peerThread = new Thread(delegate() { HostClientLoop(peer, hostName); });
                    peerThread.IsBackground = true;
                    peerThread.Name = "TalvaliaMP Host Client";
                    peer.Thread = peerThread;
                    peerThread.Start();
                }
                catch (SocketException)
                {
                    // Both this exception and the next are what a stopped listener produces, so
                    // either one ends the loop.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is logged and the loop keeps accepting.
                    AddLog("ACCEPT error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads one handshake line, replies with WELCOME and SNAPSHOT, announces the join, then
        /// dispatches the peer's lines by prefix until the connection ends.
        /// </summary>
        private void HostClientLoop(ClientPeer peer, string hostName)
        {
            string name = "client";

            try
            {
                NetworkStream stream = peer.Client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                // Synchronized because this thread, the heartbeat, other peers' threads
                // broadcasting, and save sender threads all write to this peer.
                TextWriter writer = TextWriter.Synchronized(new StreamWriter(stream, Encoding.UTF8)
                {
                    AutoFlush = true
                });

                peer.Writer = writer;

                string hello = reader.ReadLine();
                if (hello != null && hello.StartsWith("HELLO|", StringComparison.Ordinal))
                {
                    // For example "HELLO|Ann|0.9.0" splits into three fields: the escaped name and
                    // the version.
                    string[] p = hello.Split('|');
                    if (p.Length >= 2)
                    {
                        name = SafeName(Unescape(p[1]), "client");
                    }

                    if (p.Length >= 3 && p[2] != ProtocolVersion)
                    {
                        AddLog("HOST protocol warning: client version " + p[2] + ", host " + ProtocolVersion);
                    }
                }

                // Set before BroadcastPlayerList below, so the new name appears in the list.
                peer.Name = name;

                int seq = NextSeq();
                // WELCOME and SNAPSHOT go only to this peer; SNAPSHOT's players count already
                // includes it, so a host with two clients sends players=3.
                writer.WriteLine("WELCOME|" + Escape(hostName) + "|" + seq + "|" + ProtocolVersion);
                writer.WriteLine("SNAPSHOT|" + seq + "|network-ready|players=" + PeerCount + "|world=" + _appliedWorldCommands);
                AddLog("HOST client joined: " + name);
                SetStatus("client connected: " + name);
                SetWorldSync("client joined");
                // The join notice and player list go to every peer, the new one included.
                BroadcastChat("System", name + " joined");
                BroadcastPlayerList();

                while (IsRunningHost() && peer.Client.Connected)
                {
                    // Returns null when the peer closes its side, which ends the loop normally.
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (line.StartsWith("PONG|", StringComparison.Ordinal))
                    {
                        HandlePong(peer, line);
                    }
                    else if (line.StartsWith("CLIENT_CHAT|", StringComparison.Ordinal))
                    {
                        // Splitting on '|' is reliable here because Escape encoded any pipe inside
                        // the message as %7C.
                        string[] p = line.Split('|');
                        string msg = p.Length >= 2 ? Unescape(p[1]) : string.Empty;
                        // Relayed under the name from the handshake, not a name supplied in the
                        // chat line.
                        BroadcastChat(name, msg);
                    }
                    else if (line.StartsWith("CLIENT_WORLD|", StringComparison.Ordinal))
                    {
                        HandleClientWorldCommand(peer, name, line);
                    }
                    else if (line.StartsWith("REQUEST_SAVE|", StringComparison.Ordinal))
                    {
                        AddLog("SAVE request from " + name);
                        SendLatestSaveToPeer(peer);
                    }
                    else
                    {
                        AddLog("HOST received: " + line);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("HOST client error: " + ex.Message);
            }
            finally
            {
                // Runs on a normal disconnect, an error, Stop, or a timeout sweep that closed the
                // socket, so the leave notice and list refresh always follow.
                lock (_lock)
                {
                    _peers.Remove(peer);
                }

                try
                {
                    peer.Client.Close();
                }
                catch
                {
                }

                AddLog("HOST client left: " + name);
                BroadcastChat("System", name + " left");
                BroadcastPlayerList();
            }
        }

        /// <summary>
        /// Every 2 seconds sends PING with the host's UTC ticks, which clients echo back for
        /// HandlePong, then removes silent peers.
        /// </summary>
        private void HostHeartbeatLoop()
        {
            while (IsRunningHost())
            {
                Thread.Sleep(2000);
                // Rechecked after the sleep so a Stop during the wait sends no further ping.
                if (!IsRunningHost())
                {
                    break;
                }

                long now = DateTime.UtcNow.Ticks;
                int seq = NextSeq();

                Broadcast("PING|" + seq + "|" + now);
                RemoveTimedOutPeers();
            }
        }

        /// <summary>
        /// Dispatches host lines by prefix until the host closes the connection or the client
        /// stops.
        /// </summary>
        private void ClientReadLoop()
        {
            try
            {
                StreamReader reader = new StreamReader(_client.GetStream(), Encoding.UTF8);

                while (IsRunningClient() && _client.Connected)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    // Truncated to 160 characters so base64 save chunks do not flood the log.
                    AddLog("CLIENT received: " + Shorten(line, 160));

                    if (line.StartsWith("WELCOME|", StringComparison.Ordinal))
                    {
                        SetStatus("server accepted connection");
                    }
                    else if (line.StartsWith("SNAPSHOT|", StringComparison.Ordinal))
                    {
                        SetStatus("snapshot received");
                        SetWorldSync("snapshot received");
                    }
                    else if (line.StartsWith("PING|", StringComparison.Ordinal))
                    {
                        // Missing fields fall back to defaults; the fallback stamp is the client's
                        // current time.
                        string[] p = line.Split('|');
                        string seq = p.Length >= 2 ? p[1] : "0";
                        string stamp = p.Length >= 3 ? p[2] : DateTime.UtcNow.Ticks.ToString();

                        TextWriter writer = _clientWriter;
                        if (writer != null)
                        {
                            // Echoes the host's stamp unchanged, so the host measures the round
                            // trip with its own clock only.
                            writer.WriteLine("PONG|" + seq + "|" + stamp);
                        }

                        SetStatus("server link OK");
                    }
                    else if (line.StartsWith("PLAYER_LIST|", StringComparison.Ordinal))
                    {
                        ParsePlayerList(line);
                    }
                    else if (line.StartsWith("CHAT|", StringComparison.Ordinal))
                    {
                        ParseChat(line);
                    }
                    else if (line.StartsWith("APPLY_WORLD|", StringComparison.Ordinal))
                    {
                        ParseApplyWorld(line);
                    }
                    else if (line.StartsWith("SAVE_BEGIN|", StringComparison.Ordinal))
                    {
                        HandleSaveBegin(line);
                    }
                    else if (line.StartsWith("SAVE_CHUNK|", StringComparison.Ordinal))
                    {
                        HandleSaveChunk(line);
                    }
                    else if (line.StartsWith("SAVE_END|", StringComparison.Ordinal))
                    {
                        HandleSaveEnd(line);
                    }
                    else if (line.StartsWith("SAVE_ERROR|", StringComparison.Ordinal))
                    {
                        SetWorldSync("save error");
                        AddLog("SAVE error: " + line);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("CLIENT read error: " + ex.Message);
            }
            finally
            {
                // Any partial save file is closed, whichever way the loop ended.
                CloseIncomingSave();
                SetStatus("connection closed");
                SetWorldSync("offline");
            }
        }

        /// <summary>
        /// The host assigns a fresh sequence number, applies the command, and broadcasts it to
        /// every peer, the sender included; the client's hash is passed through unchanged.
        /// </summary>
        private void HandleClientWorldCommand(ClientPeer peer, string clientName, string msg)
        {
            try
            {
                string[] p = msg.Split('|');
                string kind = p.Length >= 2 ? Unescape(p[1]) : "command";
                string payload = p.Length >= 3 ? Unescape(p[2]) : string.Empty;
                string hash = p.Length >= 4 ? p[3] : string.Empty;

                int seq = NextSeq();
                ApplyWorldCommand(seq, clientName, kind, payload, hash, true);
                Broadcast("APPLY_WORLD|" + seq + "|" + Escape(clientName) + "|" + Escape(kind) + "|" + Escape(payload) + "|" + hash);
            }
            catch (Exception ex)
            {
                AddLog("WORLD client command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Expects APPLY_WORLD|seq|source|kind|payload|hash; missing fields take defaults and a
        /// non-numeric seq becomes 0.
        /// </summary>
        private void ParseApplyWorld(string msg)
        {
            try
            {
                string[] p = msg.Split('|');
                int seq = p.Length >= 2 ? ParseInt(p[1], 0) : 0;
                string source = p.Length >= 3 ? Unescape(p[2]) : "host";
                string kind = p.Length >= 4 ? Unescape(p[3]) : "command";
                string payload = p.Length >= 5 ? Unescape(p[4]) : string.Empty;
                string hash = p.Length >= 6 ? p[5] : string.Empty;
                ApplyWorldCommand(seq, source, kind, payload, hash, false);
            }
            catch (Exception ex)
            {
                AddLog("WORLD apply parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the command in the journal under the lock, keeping the newest 512, then calls
        /// the bridge outside the lock; a bridge exception is logged and the command still counts
        /// as applied.
        /// </summary>
        private void ApplyWorldCommand(int seq, string source, string kind, string payload, string hash, bool localHostApply)
        {
            lock (_lock)
            {
                _appliedWorldCommands++;
                // Fields are joined with colons, and colons inside fields are kept as they are.
                _worldJournal.Add(seq + ":" + source + ":" + kind + ":" + payload + ":" + hash);
                while (_worldJournal.Count > 512)
                {
                    _worldJournal.RemoveAt(0);
                }

                _worldSyncText = "commands " + _appliedWorldCommands;
            }

            try
            {
                TalvaliaWorldSyncBridge.ApplyRemoteCommand(seq, source, kind, payload, hash);
            }
            catch (Exception ex)
            {
                AddLog("WORLD apply error: " + ex.Message);
            }

            AddLog("WORLD apply #" + seq + " " + source + " / " + kind);
        }

        /// <summary>
        /// Copies the peer list under the lock; each peer then gets its own sender thread, which
        /// searches for and reads the save file separately.
        /// </summary>
        private void SendLatestSaveToAll()
        {
            List<ClientPeer> peers;
            lock (_lock)
            {
                peers = new List<ClientPeer>(_peers);
            }

            if (peers.Count == 0)
            {
                AddLog("SAVE: no clients connected");
                return;
            }

            for (int i = 0; i < peers.Count; i++)
            {
                SendLatestSaveToPeer(peers[i]);
            }
        }

        /// <summary>
        /// Streams the save on a background thread so neither the peer's read loop nor the caller
        /// waits on disk or network.
        /// </summary>
        private void SendLatestSaveToPeer(ClientPeer peer)
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    string path = FindLatestSaveFile();
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        if (peer.Writer != null)
                        {
                            peer.Writer.WriteLine("SAVE_ERROR|no-save-found");
                        }

                        AddLog("SAVE: no save file found");
                        SetWorldSync("no save found");
                        return;
                    }

                    FileInfo info = new FileInfo(path);
                    long totalBytes = info.Length;
                    // For example a 60000-byte file gives ceil(60000 / 24576) = 3 chunks: 24576,
                    // 24576 and 10848 bytes; an empty file gives 0 chunks, so only SAVE_BEGIN and
                    // SAVE_END are sent.
                    int totalChunks = (int)Math.Ceiling(totalBytes / (double)SaveChunkBytes);
                    int seq = NextSeq();
                    string fileName = SanitizeFileName(info.Name);

                    AddLog("SAVE sending " + fileName + " to " + peer.Name + " (" + totalChunks + " chunks)");
                    SetWorldSync("sending save");

                    // These lines can interleave with pings, chat and broadcasts on the same
                    // writer; the synchronized writer keeps each individual line whole.
                    peer.Writer.WriteLine("SAVE_BEGIN|" + seq + "|" + Escape(fileName) + "|" + totalBytes + "|" + totalChunks);

                    byte[] buffer = new byte[SaveChunkBytes];
                    using (FileStream fs = File.OpenRead(path))
                    {
                        for (int i = 0; i < totalChunks; i++)
                        {
                            int read = fs.Read(buffer, 0, buffer.Length);
                            // Encodes only the bytes actually read, so the last chunk is shorter
                            // than the buffer.
                            string b64 = Convert.ToBase64String(buffer, 0, read);
                            peer.Writer.WriteLine("SAVE_CHUNK|" + seq + "|" + i + "|" + b64);
                        }
                    }

                    // Repeats the total size so the receiver can compare it with the length of the
                    // file it wrote.
                    peer.Writer.WriteLine("SAVE_END|" + seq + "|" + Escape(fileName) + "|" + totalBytes);
                    AddLog("SAVE sent: " + fileName);
                    SetWorldSync("save sent");
                }
                catch (Exception ex)
                {
                    AddLog("SAVE send error: " + ex.Message);
                    try
                    {
                        if (peer.Writer != null)
                        {
                            peer.Writer.WriteLine("SAVE_ERROR|" + Escape(ex.Message));
                        }
                    }
                    catch
                    {
                    }

                    SetWorldSync("save send error");
                }
            });

            t.IsBackground = true;
            t.Name = "TalvaliaMP Save Sender";
            t.Start();
        }

        /// <summary>
        /// Starts a new receive, first discarding any unfinished one; a header with fewer than five
        /// fields is ignored.
        /// </summary>
        private void HandleSaveBegin(string msg)
        {
            try
            {
                CloseIncomingSave();

                string[] p = msg.Split('|');
                if (p.Length < 5)
                {
                    return;
                }

                int seq = ParseInt(p[1], 0);
                string fileName = SanitizeFileName(Unescape(p[2]));
                long total = ParseLong(p[3], 0);
                int chunks = ParseInt(p[4], 0);

                string dir = Path.Combine(Paths.GameRootPath, "BepInEx", "plugins", "TalvaliaMultiplayer", "ReceivedSaves");
                Directory.CreateDirectory(dir);
                // The local time-of-day prefix keeps repeated transfers of the same save from
                // overwriting one another.
                string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + fileName);

                // The IncomingSave constructor creates or truncates the target file.
                _incomingSave = new IncomingSave(seq, fileName, path, total, chunks);
                SetWorldSync("receiving save");
                AddLog("SAVE receiving " + fileName + " (" + chunks + " chunks)");
            }
            catch (Exception ex)
            {
                AddLog("SAVE begin error: " + ex.Message);
                CloseIncomingSave();
            }
        }

        /// <summary>
        /// Appends each chunk in arrival order; chunks whose seq differs from the current transfer
        /// are dropped, and the index is used only for progress display.
        /// </summary>
        private void HandleSaveChunk(string msg)
        {
            try
            {
                IncomingSave save = _incomingSave;
                if (save == null)
                {
                    return;
                }

                string[] p = msg.Split('|');
                if (p.Length < 4)
                {
                    return;
                }

                int seq = ParseInt(p[1], 0);
                int index = ParseInt(p[2], -1);
                if (seq != save.Seq)
                {
                    return;
                }

                byte[] data = Convert.FromBase64String(p[3]);
                save.Stream.Write(data, 0, data.Length);
                save.ReceivedChunks++;

                // Progress updates on every tenth index and on the last chunk: with 25 chunks it
                // shows 1/25, 11/25, 21/25 and 25/25.
                if ((index % 10) == 0 || save.ReceivedChunks == save.TotalChunks)
                {
                    SetWorldSync("save " + save.ReceivedChunks + "/" + save.TotalChunks);
                }
            }
            catch (Exception ex)
            {
                // A decode or write failure discards the transfer, so the remaining chunks are
                // ignored because _incomingSave is then null.
                AddLog("SAVE chunk error: " + ex.Message);
                CloseIncomingSave();
            }
        }

        /// <summary>
        /// Closes the file, tries to copy it into the game's save folder, and reports whether its
        /// length matches the announced size; the chunk count is not checked.
        /// </summary>
        private void HandleSaveEnd(string msg)
        {
            try
            {
                IncomingSave save = _incomingSave;
                if (save == null)
                {
                    return;
                }

                string path = save.Path;
                string fileName = save.FileName;
                long expected = save.TotalBytes;
                // Closing flushes the FileStream buffer, so the length read next reflects
                // everything written.
                CloseIncomingSave();

                FileInfo info = new FileInfo(path);
                AddLog("SAVE saved: " + path + " (" + info.Length + " bytes)");
                TryCopySaveToCoiSaveFolder(path, fileName);

                SetWorldSync(info.Length == expected ? "save ready" : "save size mismatch");
            }
            catch (Exception ex)
            {
                AddLog("SAVE end error: " + ex.Message);
                CloseIncomingSave();
            }
        }

        /// <summary>
        /// Called from both Stop and the client read thread; clearing the field makes later chunks
        /// and SAVE_END lines do nothing.
        /// </summary>
        private void CloseIncomingSave()
        {
            try
            {
                if (_incomingSave != null && _incomingSave.Stream != null)
                {
                    _incomingSave.Stream.Close();
                }
            }
            catch
            {
            }

            _incomingSave = null;
        }

        /// <summary>
        /// The stamp is the host's own ticks echoed back, so ping = (now - stamp) / 10000 ticks per
        /// ms; 1,250,000 ticks later gives 125 ms, and Max(0, ...) keeps a clock step backwards
        /// from producing a negative value.
        /// </summary>
        private void HandlePong(ClientPeer peer, string msg)
        {
            try
            {
                string[] p = msg.Split('|');
                long stamp = 0;

                if (p.Length >= 3)
                {
                    long.TryParse(p[2], out stamp);
                }

                if (stamp > 0)
                {
                    int ping = (int)Math.Max(0, (DateTime.UtcNow.Ticks - stamp) / TimeSpan.TicksPerMillisecond);
                    peer.LastPingMs = ping;

                    lock (_lock)
                    {
                        _lastPingMs = ping;
                    }
                }

                // Refreshed even when the stamp is missing or unparsable, so any PONG keeps the
                // peer alive.
                peer.LastPongUtc = DateTime.UtcNow;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes peers with no PONG for more than 12 seconds, six heartbeat intervals; removal
        /// happens under the lock and the sockets are closed outside it.
        /// </summary>
        private void RemoveTimedOutPeers()
        {
            List<ClientPeer> removed = new List<ClientPeer>();

            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;

                for (int i = 0; i < _peers.Count; i++)
                {
                    // A new peer's LastPongUtc starts at its creation, so it gets the full 12
                    // seconds before it must answer a ping.
                    if ((now - _peers[i].LastPongUtc).TotalSeconds > 12)
                    {
                        removed.Add(_peers[i]);
                    }
                }

                for (int i = 0; i < removed.Count; i++)
                {
                    _peers.Remove(removed[i]);
                }
            }

            for (int i = 0; i < removed.Count; i++)
            {
                try
                {
                    removed[i].Client.Close();
                }
                catch
                {
                }

                AddLog("HOST peer timeout: " + removed[i].Name);
            }

            if (removed.Count > 0)
            {
                BroadcastPlayerList();
            }
        }

        /// <summary>
        /// The protocol is line-based, so line breaks become "; " on the wire, and ParsePlayerList
        /// turns them back.
        /// </summary>
        private void BroadcastPlayerList()
        {
            string list = BuildHostPlayerListText();
            SetPlayerList(list);
            Broadcast("PLAYER_LIST|" + NextSeq() + "|" + Escape(list.Replace("\n", "; ")));
        }

        /// <summary>
        /// AppendLine ends each entry with Environment.NewLine; the caller replaces "\n", and
        /// Escape replaces any leftover "\r", so the list fits on one line.
        /// </summary>
        private string BuildHostPlayerListText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(_hostName + " (host)");

            lock (_lock)
            {
                for (int i = 0; i < _peers.Count; i++)
                {
                    ClientPeer peer = _peers[i];
                    // Peers that have not answered a ping yet are listed without a time.
                    string ping = peer.LastPingMs >= 0 ? " / " + peer.LastPingMs + " ms" : string.Empty;
                    sb.AppendLine(peer.Name + ping);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Expects PLAYER_LIST|seq|list and replaces the client's whole list text with the host's.
        /// </summary>
        private void ParsePlayerList(string msg)
        {
            try
            {
                string[] p = msg.Split('|');
                if (p.Length >= 3)
                {
                    string list = Unescape(p[2]).Replace("; ", "\n");
                    SetPlayerList(list);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cleans the text again because text relayed from a client arrives here unprocessed; empty
        /// messages are dropped, and the host logs each message it sends.
        /// </summary>
        private void BroadcastChat(string sender, string text)
        {
            sender = SafeName(sender, "Talvalia");
            text = CleanMessage(text);
            if (text.Length == 0)
            {
                return;
            }

            string line = "CHAT|" + NextSeq() + "|" + Escape(sender) + "|" + Escape(text);
            Broadcast(line);
            AddLog("CHAT " + sender + ": " + text);
        }

        /// <summary>
        /// Expects CHAT|seq|sender|text and only logs it.
        /// </summary>
        private void ParseChat(string msg)
        {
            try
            {
                string[] p = msg.Split('|');
                if (p.Length >= 4)
                {
                    string sender = Unescape(p[2]);
                    string text = Unescape(p[3]);
                    AddLog("CHAT " + sender + ": " + text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes happen outside the lock on a copied list, so a slow socket does not hold up other
        /// threads; a failure for one peer is logged and the others still receive the line.
        /// </summary>
        private void Broadcast(string line)
        {
            List<ClientPeer> peers;
            lock (_lock)
            {
                peers = new List<ClientPeer>(_peers);
            }

            for (int i = 0; i < peers.Count; i++)
            {
                try
                {
                    if (peers[i].Writer != null)
                    {
                        peers[i].Writer.WriteLine(line);
                    }
                }
                catch (Exception ex)
                {
                    AddLog("BROADCAST error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Interlocked because threads share the counter; the first value returned is 1.
        /// </summary>
        private int NextSeq()
        {
            return Interlocked.Increment(ref _sequence);
        }

        private bool IsRunningHost()
        {
            lock (_lock)
            {
                return _running && _isHost;
            }
        }

        private bool IsRunningClient()
        {
            lock (_lock)
            {
                return _running && _isClient;
            }
        }

        private void SetStatus(string value)
        {
            lock (_lock)
            {
                _status = value;
            }
        }

        private void SetWorldSync(string value)
        {
            lock (_lock)
            {
                _worldSyncText = value;
            }
        }

        private void SetPlayerList(string value)
        {
            lock (_lock)
            {
                _playerListText = value;
            }
        }

        /// <summary>
        /// The UI copy gets a local time prefix and is capped at 90 lines; the BepInEx logger gets
        /// the text without the time.
        /// </summary>
        private void AddLog(string value)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + " [TalvaliaMP] " + value;

            lock (_lock)
            {
                _uiLog.Enqueue(line);

                while (_uiLog.Count > 90)
                {
                    _uiLog.Dequeue();
                }
            }

            if (_logger != null)
            {
                _logger.LogInfo("[TalvaliaMP] " + value);
            }
        }

        /// <summary>
        /// Scans the subdirectories of the candidate roots, keeping only those whose path contains
        /// "save" in any case, and returns the most recently written file with a listed extension,
        /// or null if there is none.
        /// </summary>
        private string FindLatestSaveFile()
        {
            List<string> roots = new List<string>();

            try
            {
                roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Captain of Industry"));
            }
            catch
            {
            }

            try
            {
                roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Captain of Industry"));
            }
            catch
            {
            }

            try
            {
                // ".." steps from the local app data folder to its LocalLow sibling.
                roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..", "LocalLow", "MaFi Games", "Captain of Industry"));
            }
            catch
            {
            }

            try
            {
                roots.Add(Paths.GameRootPath);
            }
            catch
            {
            }

            string[] exts = new string[] { "*.save", "*.sav", "*.zip", "*.bin", "*.json" };
            FileInfo best = null;

            for (int r = 0; r < roots.Count; r++)
            {
                string root = roots[r];
                // Roots that are missing, or whose directory tree cannot be listed, are skipped
                // whole.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    continue;
                }

                string[] dirs;
                try
                {
                    // Only subdirectories are returned, so files lying directly in a root are
                    // never candidates.
                    dirs = Directory.GetDirectories(root, "*", SearchOption.AllDirectories);
                }
                catch
                {
                    continue;
                }

                for (int d = 0; d < dirs.Length; d++)
                {
                    string lower = dirs[d].ToLowerInvariant();
                    if (!lower.Contains("save"))
                    {
                        continue;
                    }

                    for (int e = 0; e < exts.Length; e++)
                    {
                        DirectoryInfo di = new DirectoryInfo(dirs[d]);
                        FileInfo[] files;

                        try
                        {
                            files = di.GetFiles(exts[e], SearchOption.TopDirectoryOnly);
                        }
                        catch
                        {
                            continue;
                        }

                        for (int f = 0; f < files.Length; f++)
                        {
                            if (best == null || files[f].LastWriteTimeUtc > best.LastWriteTimeUtc)
                            {
                                best = files[f];
                            }
                        }
                    }
                }
            }

            return best == null ? null : best.FullName;
        }

        /// <summary>
        /// Copies the received file, prefixed with "TalvaliaMP_", into the first directory matching
        /// *save* under the roaming app data game folder, overwriting any existing copy; any
        /// failure is only logged.
        /// </summary>
        private void TryCopySaveToCoiSaveFolder(string sourcePath, string fileName)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Captain of Industry");
                if (!Directory.Exists(root))
                {
                    return;
                }

                // The order of these results comes from the file system, which decides what counts
                // as "first" here.
                string[] dirs = Directory.GetDirectories(root, "*save*", SearchOption.AllDirectories);
                if (dirs.Length == 0)
                {
                    return;
                }

                string target = Path.Combine(dirs[0], "TalvaliaMP_" + fileName);
                File.Copy(sourcePath, target, true);
                AddLog("SAVE copied to game save folder: " + target);
            }
            catch (Exception ex)
            {
                AddLog("SAVE copy skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Hashes every journal entry, each followed by a newline, plus the extra text, as UTF-8
        /// with SHA-256; any exception returns a fixed fallback of the same length.
        /// </summary>
        private string ComputeWorldJournalHash(string extra)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    StringBuilder sb = new StringBuilder();
                    lock (_lock)
                    {
                        for (int i = 0; i < _worldJournal.Count; i++)
                        {
                            sb.Append(_worldJournal[i]).Append('\n');
                        }
                    }

                    sb.Append(extra ?? string.Empty);
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    // BitConverter gives uppercase hex pairs joined by dashes; with the dashes
                    // removed there are 64 characters, of which the first 16 (8 bytes) are kept.
                    return BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 16);
                }
            }
            catch
            {
                return "0000000000000000";
            }
        }

        /// <summary>
        /// Throws TimeoutException when the wait expires; otherwise EndConnect rethrows any connect
        /// error, such as a refused connection.
        /// </summary>
        private static void ConnectWithTimeout(TcpClient client, string host, int port, int timeoutMs)
        {
            IAsyncResult result = client.BeginConnect(host, port, null, null);

            if (!result.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                throw new TimeoutException("timeout " + timeoutMs + " ms");
            }

            client.EndConnect(result);
        }

        /// <summary>
        /// The percent sign is encoded first so the "%" in the "%7C" added next is not encoded
        /// again: "50%|x" becomes "50%25%7Cx". Line breaks become spaces and are not restored.
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? string.Empty)
                .Replace("%", "%25")
                .Replace("|", "%7C")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }

        /// <summary>
        /// Decodes in the reverse order of Escape: "50%25%7Cx" becomes "50%25|x", then "50%|x".
        /// </summary>
        private static string Unescape(string value)
        {
            return (value ?? string.Empty)
                .Replace("%7C", "|")
                .Replace("%25", "%");
        }

        /// <summary>
        /// Trims, turns line breaks into spaces, and keeps at most 180 characters.
        /// </summary>
        private static string CleanMessage(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            value = value.Trim().Replace("\r", " ").Replace("\n", " ");
            if (value.Length > 180)
            {
                value = value.Substring(0, 180);
            }

            return value;
        }

        /// <summary>
        /// Not trimmed; keeps at most 4000 characters, and pipes are left for Escape.
        /// </summary>
        private static string CleanPayload(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            value = value.Replace("\r", " ").Replace("\n", " ");
            if (value.Length > 4000)
            {
                value = value.Substring(0, 4000);
            }

            return value;
        }

        /// <summary>
        /// Keeps at most 48 characters and turns pipes and spaces into underscores, so a command
        /// kind is always a single word.
        /// </summary>
        private static string CleanToken(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            value = value.Trim();
            if (value.Length > 48)
            {
                value = value.Substring(0, 48);
            }

            return value.Replace("|", "_").Replace(" ", "_");
        }

        /// <summary>
        /// Keeps at most 32 characters; pipes and line breaks become underscores so a name stays
        /// within one field and one line.
        /// </summary>
        private static string SafeName(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            value = value.Trim();
            if (value.Length > 32)
            {
                value = value.Substring(0, 32);
            }

            return value.Replace("|", "_").Replace("\n", "_").Replace("\r", "_");
        }

        /// <summary>
        /// The platform's invalid file-name characters include its directory separator, so the
        /// result is a bare file name.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "save.dat";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                value = value.Replace(invalid[i], '_');
            }

            return value;
        }

        private static int ParseInt(string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) ? result : fallback;
        }

        private static long ParseLong(string value, long fallback)
        {
            long result;
            return long.TryParse(value, out result) ? result : fallback;
        }

        /// <summary>
        /// Values longer than max are cut to max characters and get "..." appended.
        /// </summary>
        private static string Shorten(string value, int max)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Length <= max ? value : value.Substring(0, max) + "...";
        }

        /// <summary>
        /// Host-side state for one connected client; Writer stays null until its HostClientLoop
        /// sets it, and LastPingMs stays -1 until the first measured PONG.
        /// </summary>
        private sealed class ClientPeer
        {
            public readonly TcpClient Client;
            public TextWriter Writer;
            public Thread Thread;
            public string Name = "client";
            public int LastPingMs = -1;
            public DateTime LastPongUtc = DateTime.UtcNow;

            public ClientPeer(TcpClient client)
            {
                Client = client;
            }
        }

        /// <summary>
        /// The single save transfer a client has in progress; ReceivedChunks counts the chunk lines
        /// accepted for its Seq.
        /// </summary>
        private sealed class IncomingSave
        {
            public readonly int Seq;
            public readonly string FileName;
            public readonly string Path;
            public readonly long TotalBytes;
            public readonly int TotalChunks;
            public readonly FileStream Stream;
            public int ReceivedChunks;

            public IncomingSave(int seq, string fileName, string path, long totalBytes, int totalChunks)
            {
                Seq = seq;
                FileName = fileName;
                Path = path;
                TotalBytes = totalBytes;
                TotalChunks = totalChunks;
                // Opens the file for exclusive writing, creating it or truncating an existing
                // file.
                Stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            }
        }
    }
}
