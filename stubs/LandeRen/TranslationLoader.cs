// Stand-in for the LandeRen translation loader plug-in: it keeps the registered adapters and hands each package file to its adapter.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LandeRen.Core;

namespace LandeRen.TranslationLoader
{
    [BepInPlugin("landeren.translationloader", "LandeRen Translation Loader", "0.6.0")]
    public sealed class LandeRenPlugin : BaseUnityPlugin
    {
        public static AdapterRegistry Adapters { get; private set; }

        private void Awake()
        {
            Adapters = new AdapterRegistry(Logger);
        }
    }

    public sealed class AdapterRegistry
    {
        private readonly Dictionary<string, ITranslationAdapter> adapters = new Dictionary<string, ITranslationAdapter>(StringComparer.Ordinal);
        private readonly ManualLogSource log;

        public AdapterRegistry(ManualLogSource log)
        {
            this.log = log;
        }

        public void Register(ITranslationAdapter adapter)
        {
            adapters[adapter.Id] = adapter;
        }

        public void Dispatch(string path)
        {
            try
            {
                Package package = Packages.ReadHeader(path);
                if (!adapters.TryGetValue(package.Adapter, out ITranslationAdapter adapter)) throw new InvalidDataException("No adapter registered for " + package.Adapter);
                adapter.Load(package, log.LogInfo, log.LogWarning);
            }
            catch (Exception error)
            {
                log.LogError(Path.GetFileName(path) + ": " + error.Message);
            }
        }
    }
}
