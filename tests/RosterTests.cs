/*
 * Checks that OppressorLiveries.Get and OppressorRiderRoster.Get return the very same entry object
 * for a valid index, and All[0] for a negative index or one equal to Count.
 */
using OppressorMk2.Content;
using Xunit;

namespace OppressorTests
{
    public class RosterTests
    {
        [Fact]
        public void OutOfRangeIndexFallsBackToFirstEntry()
        {
            Assert.Same(OppressorLiveries.All[0], OppressorLiveries.Get(-1));
            // Count is the first index past the end, so it takes the fallback as well.
            Assert.Same(OppressorLiveries.All[0], OppressorLiveries.Get(OppressorLiveries.All.Count));
            Assert.Same(OppressorLiveries.All[2], OppressorLiveries.Get(2));
            Assert.Same(OppressorRiderRoster.All[0], OppressorRiderRoster.Get(-1));
            Assert.Same(OppressorRiderRoster.All[0], OppressorRiderRoster.Get(OppressorRiderRoster.All.Count));
            Assert.Same(OppressorRiderRoster.All[3], OppressorRiderRoster.Get(3));
        }
    }
}
