namespace AlreTix
{
    // Where a world command that the runtime has applied reaches this game; the runtime calls it from its
    // network threads. The game's own world is not part of this project: the bridge keeps the last command
    // applied, which the panel shows.
    internal static class TalvaliaWorldSyncBridge
    {
        /// <summary>
        /// Guards _lastCommandText, which network threads write and the panel reads on the GUI
        /// thread.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _lastCommandText = "none";

        public static string LastCommandText
        {
            get
            {
                lock (_lock)
                {
                    return _lastCommandText;
                }
            }
        }

        public static void ApplyRemoteCommand(int seq, string source, string kind, string payload, string hash)
        {
            lock (_lock)
            {
                // Seq 3 from Bob, kind remove, payload 7, hash h gives "#3 Bob / remove: 7 (h)".
                _lastCommandText = "#" + seq + " " + source + " / " + kind + ": " + payload + " (" + hash + ")";
            }
        }
    }
}
