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
            GameHost.Boot();
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
