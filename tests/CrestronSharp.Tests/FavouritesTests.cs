/*
 * Checks that Favourites keeps one key:text line per key in its file. A repeated key replaces its
 * text, and a second instance reads the stored entries back; an unknown key recalls null, and
 * clearing empties the file before DeleteFile removes it.
 */
using System.IO;
using Xunit;

// The debug switch and the device stand-ins' ports are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrestronSharp.Tests
{
    public class FavouritesTests
    {
        [Fact]
        public void FavouritesAreKeptInTheFileAndRecalledByKey()
        {
            // A random folder name gives each run its own file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Fav.txt");
            var favourites = new TelneVo.Favourites();
            favourites.Initialise(path);
            favourites.AddToFavourites(1, "Lounge TV");
            favourites.AddToFavourites(2, "Kitchen: radio");
            // Key 1 again replaces "Lounge TV", and the colon inside the second text survives the
            // round trip.
            favourites.AddToFavourites(1, "Lounge");

            var again = new TelneVo.Favourites();
            again.Initialise(path);
            Assert.Equal("Lounge", again.RecallFavourite(1));
            Assert.Equal("Kitchen: radio", again.RecallFavourite(2));
            Assert.Null(again.RecallFavourite(9));
            Assert.Equal(new[] { "1:Lounge", "2:Kitchen: radio" }, File.ReadAllLines(path));

            again.ClearAllFavourites();
            Assert.Empty(File.ReadAllLines(path));
            again.DeleteFile();
            Assert.False(File.Exists(path));
        }
    }
}
