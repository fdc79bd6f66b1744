/*
 * Round-trips favourite sensor ids through FavoriteSensorsSerializer, whose JSON has an "items"
 * member. Of the four ids, the empty one and the repeat are dropped, leaving two, and
 * whitespace-only input reads back as an empty list.
 */
using SensorPulse.Helpers;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class FavoriteSensorsSerializerTests
    {
        [Fact]
        public void Favourites_RoundTripAsItemsJson_DroppingEmptyAndDuplicateIds()
        {
            string json = FavoriteSensorsSerializer.Serialize(new[] { "/cpu/0/temp", "", "/cpu/0/temp", "/GPU/0/load" });

            Assert.Contains("\"items\"", json);
            var ids = FavoriteSensorsSerializer.Deserialize(json);
            Assert.Equal(2, ids.Count);
            Assert.Contains("/cpu/0/temp", ids);
            Assert.Contains("/GPU/0/load", ids);
            Assert.Empty(FavoriteSensorsSerializer.Deserialize("  "));
        }
    }
}
