/*
 * Tests two model types by their visible behaviour. One test covers the capped queue's order and
 * dropping of old items. The other covers a peak point that only rises on each axis.
 */
using SolsaRel.Collection;
using SolsaRel.Model;
using Xunit;

namespace SolsaRel.Tests
{
    public class ModelTests
    {
        [Fact]
        public void QueueCapDropsTheOldestAndPopGivesItemsInOrder()
        {
            // With MaxItems 2, the third Add pushes out "a". Pop then yields the rest oldest
            // first, and gives null once the queue is empty.
            var queue = new ThreadSafeObservableCollection<string> { MaxItems = 2 };
            queue.Add("a");
            queue.Add("b");
            queue.Add("c");
            Assert.Equal(new[] { "b", "c" }, queue);
            Assert.Equal("b", queue.Pop());
            Assert.Equal("c", queue.Pop());
            Assert.Null(queue.Pop());
        }

        [Fact]
        public void PeakRisesPerAxisOnly()
        {
            var peak = new Datapoint(1, 5, 1, 1, 0);
            // Each axis keeps the larger value: x rises from 1 to 3, while y stays 5 and i stays
            // 1. Max returns true because one axis rose.
            Assert.True(peak.Max(new Datapoint(3, 2, 1, 0, 1)));
            Assert.Equal(new[] { 3.0, 5, 1, 1 }, new[] { peak.x, peak.y, peak.z, peak.i });
            // This point differs only in the last argument, so no axis rises and Max returns
            // false.
            Assert.False(peak.Max(new Datapoint(3, 2, 1, 0, 2)));
        }
    }
}
