/*
 * Tile ties a grid row, column and ball-image index to a padded view showing that image, loaded as
 * an embedded resource from the assembly containing MainPage. A shared static dictionary maps each
 * tile's current view back to the tile, so a view can be resolved to its tile. ChangeImage swaps
 * the image and re-registers the tile under a newly created view.
 */
using System.Collections.Generic;
using System.Reflection;
using Xamarin.Forms;

namespace TouchBall {
    class Tile {
        Image embeddedImage = new Image {
            Aspect = Aspect.AspectFit
        };

        /// <summary>
        /// Index picks one of these eight names, so values outside 0 to 7 throw
        /// IndexOutOfRangeException.
        /// </summary>
        readonly string[] images = {
            "TouchBall.images.YellowBall.jpg",
            "TouchBall.images.WhiteBall.jpg",
            "TouchBall.images.RedBall.jpg",
            "TouchBall.images.PurpleBall.jpg",
            "TouchBall.images.PinkBall.jpg",
            "TouchBall.images.OrangeBall.jpg",
            "TouchBall.images.GreenBall.jpg",
            "TouchBall.images.BleuBall.jpg"
        };

        public Tile(int row, int col, int index) {
            Row = row;
            Col = col;
            Index = index;

            embeddedImage.Source = ImageSource.FromResource(images[index], typeof(MainPage).GetTypeInfo().Assembly);

            TileView = new ContentView {
                Padding = new Thickness(1),
                Content = embeddedImage
            };

            Dictionary.Add(TileView, this);
        }

        /// <summary>
        /// Static and shared by all tiles; it gains one entry for each constructed tile.
        /// </summary>
        public static Dictionary<View, Tile> Dictionary { get; } = new Dictionary<View, Tile>();

        public int Row { set; get; }

        public int Col { set; get; }

        public int Index { private set; get; }

        public View TileView { private set; get; }

        public string[] Images { get => images; }

        internal void ChangeImage(int index) {
            Index = index;
            // The old view's entry is dropped before a new view is built and added, so the
            // dictionary holds only the tile's current view.
            Dictionary.Remove(TileView);

            embeddedImage.Source = ImageSource.FromResource(images[index], typeof(MainPage).GetTypeInfo().Assembly);
            TileView = new ContentView {
                Padding = new Thickness(1),
                Content = embeddedImage
            };

            Dictionary.Add(TileView, this);
        }
    }
}
