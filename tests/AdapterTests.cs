using System;
using System.IO;
using LandeRen.Core;
using Xunit;

// Harmony patches and the adapter's static fields are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeRen.RoleplayNPCsAdapter.Tests
{
    public class AdapterTests
    {
        [Fact]
        public void LoadRefusesAWrongHeaderThenStopsAtThePinnedLoaderHash()
        {
            Adapter adapter = new Adapter(typeof(Adapter).Assembly);
            Package package = new Package { SchemaVersion = 1, Game = "valheim", Adapter = Adapter.AdapterId, Language = "German" };
            Assert.Throws<InvalidDataException>(() => adapter.Load(package, ignored => { }, ignored => { }));
            package.Language = "Hungarian";
            Assert.Equal("Unsupported DLL hash: LandeRen.dll", Assert.Throws<InvalidOperationException>(() => adapter.Load(package, ignored => { }, ignored => { })).Message);
        }
    }
}
