// Stand-in for BepInEx, the mod loader that loads this plugin into the game: only the members the plugin calls.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.Error.WriteLine("[Info   :" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx
{
    using BepInEx.Logging;

    public static class Paths
    {
        // The game's folder; the host sets it, the current folder until it does.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// guid and version are dropped here, whereas BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; private set; }
    }
}
