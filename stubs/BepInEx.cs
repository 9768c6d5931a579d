// Stand-in for BepInEx 5, the plug-in loader: the plug-in attribute, the plug-in base class and its console log.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here, while BepInEx's attribute keeps all three values.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }

        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data) { Console.WriteLine("[{0,-7}:{1}] {2}", level, sourceName, data); }
    }
}
