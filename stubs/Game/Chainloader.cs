// Stand-in for the BepInEx chain loader's table of started plug-ins; the host fills it.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}
