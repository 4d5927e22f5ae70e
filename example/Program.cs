// The host's part, as the mod loader and the engine play it in the game: start the plug-ins, select Hungarian,
// have the loader dispatch each package file named on the command line, then destroy the adapter's plug-in.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using LandeRen.RoleplayNPCsAdapter;
using LandeRen.TranslationLoader;
using RoleplayNPCs;
using UnityEngine;

namespace LandeRen.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start<LandeRenPlugin>();
            Start<RoleplayNPCsPlugin>();
            Plugin adapter = Start<Plugin>();
            Localization.instance.SetLanguage("Hungarian");
            foreach (string path in args) LandeRenPlugin.Adapters.Dispatch(path);
            Object.Destroy(adapter);
        }

        private static T Start<T>() where T : BaseUnityPlugin, new()
        {
            T plugin = new GameObject().AddComponent<T>();
            Chainloader.PluginInfos[typeof(T).GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            return plugin;
        }
    }
}
