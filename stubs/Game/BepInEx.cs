// Stand-in for the BepInEx mod loader's plug-in base class, attributes and log source; the log goes to the console.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx stores it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Ignored here; BepInEx's chain loader uses these to order plug-ins and skip any whose
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumVersion)
        {
        }
    }

    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + source + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + source + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + source + "] " + data);
        }
    }
}
