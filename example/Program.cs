using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace AlreTix
{
    // Does the host's part on a machine without the game: BepInEx's (the game folder, loading the plugin) and
    // Unity's (one OnGUI pass per line of standard input: "N" clicks control N, "N text" types text into field N,
    // an empty line only redraws).
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The optional first argument is the game folder; the tests keep save files under this
            // root.
            Paths.GameRootPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory();
            TalvaliaMultiplayerPlugin plugin = new TalvaliaMultiplayerPlugin();
            plugin.SendMessage("Awake");
            Console.Write(GUILayout.RunPass(plugin, 0, null));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                int control;
                // A first word that is not a number, an empty line included, becomes control 0.
                // Numbering starts at 1, so that pass only redraws.
                if (!int.TryParse(space < 0 ? line : line.Substring(0, space), out control))
                {
                    control = 0;
                }

                // With no space the text is null, which means a click. "3 " types empty text into
                // field 3.
                Console.Write(GUILayout.RunPass(plugin, control, space < 0 ? null : line.Substring(space + 1)));
            }

            plugin.SendMessage("OnDestroy");
        }
    }
}
