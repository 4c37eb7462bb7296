using System;
using System.IO;
using OppressorExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OppressorTests
{
    /// <summary>
    /// The plugin keeps static state, so every test shares one booted game in one process.
    /// </summary>
    public sealed class GameFixture
    {
        public GameFixture()
        {
            // A fresh config folder, so choices saved by an earlier run do not leak into this one.
            var configDir = Path.Combine(Path.GetTempPath(), "oppressor-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("OPPRESSOR_CONFIG_DIR", configDir);
            GameHost.Boot();
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
