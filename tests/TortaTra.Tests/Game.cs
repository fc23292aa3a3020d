using System;
using System.IO;
using BepInEx;
using TortaTra.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TortaTra.Tests
{
    // One game per process: the plug-in is started once through the host's start, and every test
    // plays in that game.
    public sealed class GameFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "tortatra-tests-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            Start.Launch(Root);
        }

        public void Dispose()
        {
            Start.Stop();
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
