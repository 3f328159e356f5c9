/*
 * Runs a 7 by 7 tap-the-ball game page. The constructor builds the home, about, settings and score
 * screens and 49 hidden tiles, and the button handlers switch which of those views are visible.
 * Play and the in-game menu both go through one action-sheet handler, which reads the chosen label
 * and calls InitializeGame, StartGame or the quit path. InitializeGame deals the colours onto the
 * tiles, picks a target colour and starts StartGame's one-second timer. Each tick counts down and
 * hides tiles by level until an end condition calls StopGame, which adds a bonus and reopens the
 * action sheet. Quitting stores the best score per level in a text file that the constructor reads
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TouchBall
{
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Grid side length, and also how many balls of each colour a round deals, so a round is
        /// won after 7 correct taps.
        /// </summary>
        const int nbRowOrCol = 7;
        /// <summary>
        /// Number of distinct ball images; InitializeGame deals 7 of these 8 per round, so one
        /// colour is always left out.
        /// </summary>
        const int nbImgInDir = 8;
        /// <summary>
        /// 49 tiles; this is the start value of activeTiles and the number of tile views in
        /// absoluteLayout.
        /// </summary>
        const int nbTiles = nbRowOrCol * nbRowOrCol ;
        const int highPosition = 6;

        /// <summary>
        /// Indexed [row, col]; each Tile's view is also a child of absoluteLayout, added in the
        /// same row-major order.
        /// </summary>
        Tile[,] tiles;
        double tileSize;
        /// <summary>
        /// activeTiles counts tiles still shown and drops on every tap or level-driven hide;
        /// tappedTiles counts taps and feeds the bonus in StopGame.
        /// </summary>
        int activeTiles, tappedTiles;
        Random random;
        /// <summary>
        /// Column currently faded on levels 1 and 2; currentColumnRL is set to its mirror, 6 minus
        /// currentColumnLR.
        /// </summary>
        int currentColumnLR, currentColumnRL;
        /// <summary>
        /// Expected to be 1 to 5, since it is used as scores[level - 1].
        /// </summary>
        int level;
        public int score;
        CancellationTokenSource _CancellationTokenSource;
        Image ballToTouch;
        bool pauseFlag;
        /// <summary>
        /// Seconds left in the round; InitializeGame sets it to 30 and each timer tick decrements
        /// it.
        /// </summary>
        public int totalSec;
        /// <summary>
        /// Image index of the colour the player must tap; it is compared with Tile.Index.
        /// </summary>
        int ballToTouchID;
        /// <summary>
        /// nbSuccess counts only correct taps; bonusScore holds the last round's bonus.
        /// </summary>
        int nbSuccess, bonusScore;
        List<int> idImages;
        /// <summary>
        /// Target-colour balls gone from play, whether tapped or hidden by the level rules;
        /// reaching 7 ends the round.
        /// </summary>
        int countBallToTouch;
        /// <summary>
        /// Best score per level, with index 0 for level 1.
        /// </summary>
        int[] scores;
        string fileName;

    public MainPage()
        {
            InitializeComponent();
            // Walks idImages in row-major order as the tiles are created below.
            var id = 0;
            random = new Random();
            tiles = new Tile[nbRowOrCol, nbRowOrCol];
            level = 1;

            infoGrid.IsVisible = false;
            absoluteLayout.IsVisible = false;

            titleAbout.IsVisible = false;
            aboutLabel.IsVisible = false;
            cancelAboutB.IsVisible = false;


            cancelSettingB.IsVisible = false;
            titleSetting.IsVisible = false;
            settingAL.IsVisible = false;

            titleScore.IsVisible = false;
            scoresListL.IsVisible = false;
            cancelScoreB.IsVisible = false;

            menuGameB.IsVisible = false;

            _CancellationTokenSource = new CancellationTokenSource();

            // load home screen
            logo.Source = ImageSource.FromResource("TouchBall.images.Logo.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            // Home screen is a two-column grid, with About and Settings on row 1 and Scores and
            // Play on row 2.
            Grid.SetColumn(aboutButton, 0);
            Grid.SetRow(aboutButton, 1);
            Grid.SetColumn(settingButton, 1);
            Grid.SetRow(settingButton, 1);
            Grid.SetColumn(scoreButton, 0);
            Grid.SetRow(scoreButton, 2);
            Grid.SetColumn(playButton, 1);
            Grid.SetRow(playButton, 2);
            aboutButton.Source = ImageSource.FromResource("TouchBall.images.About.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            settingButton.Source = ImageSource.FromResource("TouchBall.images.Setting.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            scoreButton.Source = ImageSource.FromResource("TouchBall.images.Scores.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            playButton.Source = ImageSource.FromResource("TouchBall.images.Play.jpg", typeof(MainPage).GetTypeInfo().Assembly);

            // define about screen
            titleAbout.Source = ImageSource.FromResource("TouchBall.images.TitleAbout.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            aboutLabel.Text = "In this game, you have the balls with different colours, you can touch each of them." +
                " The difficulty is that the balls can disappear or reappear. \n" +
                "\nAbove the grid, the system indicates the colour of the ball to be touched." +
                " You earn points when you only hit balls with the designated colour. \n" +
                "\nEach part is bounded by time, but you can finish earlier by touching all the balls with the designated" +
                " colour. \n" +
                "\nThere are 5 levels, level 1 has the lowest difficulty and level 5 has the highest difficulty." +
                " Collect as many points in each level and explode the record.";
            cancelAboutB.Source = ImageSource.FromResource("TouchBall.images.Back.jpg", typeof(MainPage).GetTypeInfo().Assembly);

            // define setting screen
            titleSetting.Source = ImageSource.FromResource("TouchBall.images.TitleSetting.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            // Level buttons stack in one column, from level 1 at row 0 down to level 5 at row 4.
            level1Button.Source = ImageSource.FromResource("TouchBall.images.Level1.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            level2Button.Source = ImageSource.FromResource("TouchBall.images.Level2.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            level3Button.Source = ImageSource.FromResource("TouchBall.images.Level3.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            level4Button.Source = ImageSource.FromResource("TouchBall.images.Level4.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            level5Button.Source = ImageSource.FromResource("TouchBall.images.Level5.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            Grid.SetColumn(level1Button, 0);
            Grid.SetRow(level1Button, 0);
            Grid.SetColumn(level2Button, 0);
            Grid.SetRow(level2Button, 1);
            Grid.SetColumn(level3Button, 0);
            Grid.SetRow(level3Button, 2);
            Grid.SetColumn(level4Button, 0);
            Grid.SetRow(level4Button, 3);
            Grid.SetColumn(level5Button, 0);
            Grid.SetRow(level5Button, 4);
            cancelSettingB.Source = ImageSource.FromResource("TouchBall.images.Back.jpg", typeof(MainPage).GetTypeInfo().Assembly);

            // define score screen
            titleScore.Source = ImageSource.FromResource("TouchBall.images.TitleScore.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            cancelScoreB.Source = ImageSource.FromResource("TouchBall.images.Back.jpg", typeof(MainPage).GetTypeInfo().Assembly);
           
            // Sized for five levels before loading, so the score screen can index it even when no
            // score file exists.
            scores = new int[5];
            // Not awaited, so the constructor carries on while the file is read; LoadScoreAsync
            // swaps in its own array once the file is found.
            LoadScoreAsync();

            // define menu
            menuGameB.Source = ImageSource.FromResource("TouchBall.images.MenuGame.jpg", typeof(MainPage).GetTypeInfo().Assembly);
            // Shows the target colour in the info grid's first column; InitializeGame sets its
            // Source each round.
            ballToTouch = new Image();
            infoGrid.Children.Add(ballToTouch);
            Grid.SetColumn(ballToTouch, 0);
            Grid.SetRow(ballToTouch, 1);
            Grid.SetColumn(menuGameB, 2);
            Grid.SetRow(menuGameB, 1);
            Grid.SetColumn(scoreLabel, 0);
            Grid.SetRow(scoreLabel, 2);
            Grid.SetColumn(successLabel, 1);
            Grid.SetRow(successLabel, 2);
            Grid.SetColumn(timerLabel, 2);
            Grid.SetRow(timerLabel, 2);

            try
            {
                // Random starting image per tile, one of the 8; InitializeGame replaces these
                // before any tile is shown.
                this.idImages = Enumerable.Range(0, nbTiles).Select(i => random.Next(nbImgInDir)).ToList();

                for (var row = 0; row < nbRowOrCol; row++)
                {
                    for (var col = 0; col < nbRowOrCol; col++)
                    {
                        var tile = new Tile(row, col, idImages[id++]);


                        // Each tile view gets its own tap recognizer routed to OnTileTapped, which
                        // finds the Tile through Tile.Dictionary.
                        var tapRecognizer = new TapGestureRecognizer();
                        tapRecognizer.Tapped += OnTileTapped;

                        tile.TileView.GestureRecognizers.Add(tapRecognizer);

                        // Hide cells initially.
                        tile.TileView.IsEnabled = false;
                        tile.TileView.IsVisible = false;

                        // Store the new cell in our array of cells, and add its view
                        // to the AbsoluteLayout.
                        tiles[row, col] = tile;
                        // Added row-major, so child index row * 7 + col is the view of tiles[row,
                        // col]; InitializeGame and the Quit path address children by that running
                        // index.
                        absoluteLayout.Children.Add(tile.TileView);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Overwrites Score.txt in the personal documents folder with the five scores, one per
        /// line; joining with a newline and then writing with WriteLineAsync also ends the file
        /// with a line break.
        /// </summary>
        public async Task SaveScoreAsync()
        {
            // get the path to the score file
            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Score.txt");

            // write the scores, one per line
            using (StreamWriter writer = File.CreateText(filename))
            {
                await writer.WriteLineAsync(string.Join("\n", scores));
            }
        }

        /// <summary>
        /// Reads Score.txt line by line into a fresh five-slot scores array, skips lines that don't
        /// parse as integers, and returns how many values it stored; returns 0 and leaves scores as
        /// it was when the file doesn't exist yet.
        /// </summary>
        public async Task<int> LoadScoreAsync()
        {
            string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Score.txt");


            if (filename == null || !File.Exists(filename))
            {
                return 0;
            }

            scores = new int[5];
            var count = 0;

            // The true argument lets StreamReader detect the encoding from a byte order mark.
            using (StreamReader reader = new StreamReader(filename, true))
            {
                string score;
                while ((score = await reader.ReadLineAsync()) != null)
                {
                    if(int.TryParse(score, out int num ))
                    {
                        // Values fill the slots in file order, so the first line is level 1, the
                        // same order SaveScoreAsync writes.
                        scores[count++] = num;
                        
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Resizes the board to fit the container. Tile size is the smaller side divided by 7,
        /// which keeps the board square. For a 350 by 600 container the stack is vertical, tileSize
        /// is 50, and the tile at row 2, column 3 is placed at x 150, y 100, 50 by 50.
        /// </summary>
        void OnContainerSizeChanged(object sender, EventArgs args)
        {
            var content = (View)sender;
            double width = content.Width;
            double height = content.Height;

            if (width <= 0 || height <= 0)
            {
                // Sometimes this event fires when the width and height are 0.
                // Ignore that event.
                return;
            }

            try
            {
                // Determine whether to arrange the layout vertically or horizontally.
                stackLayout.Orientation = width < height
                                            ? StackOrientation.Vertical
                                            : StackOrientation.Horizontal;

                // The tileSize is based on the available space for the grid.
                tileSize = Math.Min(width, height) / nbRowOrCol;

                // Set that size for the AbsoluteLayout.
                absoluteLayout.WidthRequest = nbRowOrCol * tileSize;
                absoluteLayout.HeightRequest = nbRowOrCol * tileSize;

                // Set the layout bounds for all the cells.
                foreach (View child in absoluteLayout.Children)
                {
                    Tile tile = Tile.Dictionary[child];
                    var tileBounds = new Rectangle(tile.Col * tileSize,
                                                      tile.Row * tileSize,
                                                      tileSize,
                                                      tileSize);
                    AbsoluteLayout.SetLayoutBounds(child, tileBounds);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Switches from home to the about screen by toggling visibility; the cancel handler
        /// reverses exactly these flags.
        /// </summary>
        void OnAboutButtonClicked(object sender, EventArgs args)
        {
            home.IsVisible = false;
            logo.IsVisible = false;

            titleAbout.IsVisible = true;
            aboutLabel.IsVisible = true;
            cancelAboutB.IsVisible = true;
        }

        void OnCancelAboutButtonClicked(object sender, EventArgs args)
        {
            home.IsVisible = true;
            logo.IsVisible = true;

            titleAbout.IsVisible = false;
            aboutLabel.IsVisible = false;
            cancelAboutB.IsVisible = false;
        }


        /// <summary>
        /// Opens the level chooser; OnLevelButtonClicked and the cancel handler both return to
        /// home.
        /// </summary>
        void OnSettingButtonClicked(object sender, EventArgs args)
        {
            home.IsVisible = false;
            logo.IsVisible = false;

            settingAL.IsVisible = true;
            titleSetting.IsVisible = true;
            cancelSettingB.IsVisible = true;
        }

        void OnCancelSettingButtonClicked(object sender, EventArgs args)
        {
            home.IsVisible = true;
            logo.IsVisible = true;

            titleSetting.IsVisible = false;
            settingAL.IsVisible = false;
            cancelSettingB.IsVisible = false;
        }

        /// <summary>
        /// Shows the score screen and lists the best score of each level, from 5 down to 1.
        /// </summary>
        void OnScoreButtonClicked(object sender, EventArgs args)
        {
            home.IsVisible = false;
            logo.IsVisible = false;

            titleScore.IsVisible = true;
            scoresListL.IsVisible = true;
            cancelScoreB.IsVisible = true;

            if(scores.Length == 0)
            {
                LoadScoreAsync();
            }

            // Reads the in-memory array, which holds what LoadScoreAsync read at startup plus any
            // new best recorded on Quit.
            scoresListL.Text = "Level       Score" + "\n"
                + "5              " + scores[4] + "\n"
                + "4              " + scores[3] + "\n"
                + "3              " + scores[2] + "\n"
                + "2              " + scores[1] + "\n"
                + "1              " + scores[0]
                ;
        }

        void OnCancelScoreButtonClicked(object sender, EventArgs args)
        {
            home.IsVisible = true;
            titleScore.IsVisible = false;
            logo.IsVisible = true;

            scoresListL.IsVisible = false;
            cancelScoreB.IsVisible = false;
        }

        /// <summary>
        /// Hides home and asks whether to start from zero or from the saved best of the current
        /// level; OnActionSheetSimpleClicked handles the choice.
        /// </summary>
        void OnPlayButtonClicked(object sender, EventArgs args)
        {
            menuGameB.IsVisible = true;
            home.IsVisible = false;
            OnActionSheetSimpleClicked("? ", "New game", "Continue game");
        }

        /// <summary>
        /// Hides the tapped ball and counts it. Only a ball whose image index equals ballToTouchID
        /// adds to nbSuccess and countBallToTouch. Tapping any other colour still lowers
        /// activeTiles and raises tappedTiles, which shrinks the untapped-tile part of the bonus.
        /// </summary>
        void OnTileTapped(object sender, EventArgs args)
        {
            
            try
            {
                var view = (View)sender;
                var tile = Tile.Dictionary[view];
                view.IsVisible = false;
                activeTiles--;
                tappedTiles++;

                if(tile.Index == ballToTouchID)
                {
                    nbSuccess++;
                    countBallToTouch++;

                    // Shows correct taps out of 7, the number of target balls dealt per round.
                    successLabel.Text = "Success : " + nbSuccess.ToString() + "/" + nbRowOrCol;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Takes the level from the button's TabIndex, so each level button needs a TabIndex of 1
        /// to 5; then returns to home.
        /// </summary>
        void OnLevelButtonClicked(object sender, EventArgs args)
        {
            var button = (ImageButton)sender;
            level = button.TabIndex;

            home.IsVisible = true;
            logo.IsVisible = true;

            titleSetting.IsVisible = false;
            settingAL.IsVisible = false;
            cancelSettingB.IsVisible = false;

        }

        /// <summary>
        /// Shows an action sheet with two choices, a blank cancel button and a Quit destructive
        /// button, then acts on the label that comes back. Callers supply the labels: Play offers
        /// New game and Continue game, the in-game menu offers Resume and Restart, and StopGame
        /// offers Continue.
        /// </summary>
        async void OnActionSheetSimpleClicked(string subject, string action1, string action2)
        {
            string actionSheet = await DisplayActionSheet(
                subject, action1, action2, "", "Quit");

            // Clearing the pause lets the fresh timer from StartGame keep ticking; the old timer
            // stopped itself when it saw pauseFlag set.
            if( actionSheet == "Resume")
            {
                pauseFlag = false;
                StartGame();
            }

            // Continue and Restart keep the running score and deal a new round at the same level.
            if (actionSheet == "Continue" || actionSheet == "Restart")
            {
                InitializeGame();
            }

            if (actionSheet == "Continue game")
            {
                // Starts from the stored best score of the current level, so new points add onto
                // that record.
                score = scores[level - 1];
                InitializeGame();
            }

            if (actionSheet == "New game")
            {
                score = 0;
                InitializeGame();
            }

            // Returns to home and saves only when this run beat the stored best for the level.
            if (actionSheet == "Quit")
            {
                pauseFlag = false;
                absoluteLayout.IsVisible = false;
                infoGrid.IsVisible = false;
                home.IsVisible = true;
                menuGameB.IsVisible = false;

                if (scores[level - 1] < score)
                {
                    scores[level - 1] = score;
                    await SaveScoreAsync();
                }

                // Disables all 49 tile views so they take no taps until InitializeGame enables
                // them again.
                var id = 0;
                for (var row = 0; row < nbRowOrCol; row++)
                {
                    for (var col = 0; col < nbRowOrCol; col++)
                    {
                        absoluteLayout.Children[id++].IsEnabled = false;
                    }
                }


            }

        }


        /// <summary>
        /// Setting pauseFlag first makes the running timer's next tick return false and stop, which
        /// freezes totalSec while the menu is open.
        /// </summary>
        void OnMenuGameButtonClicked(object sender, EventArgs args)
        {
            pauseFlag = true;
            OnActionSheetSimpleClicked("What do you want to do?", "Resume", "Restart");
        }

        /// <summary>
        /// Deals a round. Seven different colours are drawn from the 8 images and each is added 7
        /// times, giving 49 ids with exactly 7 balls per colour. The target is taken from that
        /// list, so it is always one of the dealt colours. Tiles then get ids by repeatedly taking
        /// a random remaining entry, which shuffles the deal.
        /// </summary>
        private void InitializeGame()
        {
            absoluteLayout.IsVisible = true;
            infoGrid.IsVisible = true;

            countBallToTouch = 0;
            try
            {
                this.idImages = new List<int>();

                List<int> idTiles = Enumerable.Range(0, nbImgInDir).ToList();
                var indexInDirectory = 0;
                var idInTable = 0;

                for (var j = 0; j < nbRowOrCol; j++)
                {
                    // Drawing and then removing from idTiles keeps the 7 colours distinct; for
                    // example, if idTiles is 0 to 7 and index 3 is drawn, colour 3 is added 7
                    // times and idTiles becomes 0, 1, 2, 4, 5, 6, 7.
                    indexInDirectory = random.Next(idTiles.Count);

                    for (var i = 0; i < nbRowOrCol; i++)
                    {
                        idImages.Add(idTiles[indexInDirectory]);
                    }
                    idTiles.RemoveAt(indexInDirectory);
                }

                // Picked before the loop below, because that loop empties idImages.
                ballToTouchID = idImages[random.Next(idImages.Count)];
                // The resource name comes from the tile's Images list, indexed by the target id.
                ballToTouch.Source = ImageSource.FromResource(tiles[0, 0].Images[ballToTouchID], typeof(MainPage).GetTypeInfo().Assembly);

                indexInDirectory = 0;

                for (var row = 0; row < nbRowOrCol; row++)
                {
                    for (var col = 0; col < nbRowOrCol; col++)
                    {
                        // Each drawn entry is removed, so after 49 draws every dealt id has been
                        // placed exactly once.
                        idInTable = random.Next(idImages.Count);
                        tiles[row, col].ChangeImage(idImages[idInTable]);
                        idImages.RemoveAt(idInTable);

                        var tapRecognizer = new TapGestureRecognizer();
                        tapRecognizer.Tapped += OnTileTapped;

                        tiles[row, col].TileView.GestureRecognizers.Add(tapRecognizer);

                        // Uses the running index over absoluteLayout children, in the same
                        // row-major order as tiles.
                        absoluteLayout.Children[indexInDirectory].SetValue(ContentProperty, tiles[row, col].TileView);
                        absoluteLayout.Children[indexInDirectory].IsEnabled = true;
                        absoluteLayout.Children[indexInDirectory++].IsVisible = true;

                    }
                }
                // Per-round counters reset here; score is left alone, so it builds up across
                // rounds until New game sets it to 0.
                pauseFlag = false;
                bonusScore = 0;
                nbSuccess = 0;
                tappedTiles = 0;
                scoreLabel.Text = "Score: " + score.ToString();
                successLabel.Text = "Success : " + nbSuccess.ToString() +  "/" + nbRowOrCol;

                // At the beginning, all tiles are active.
                activeTiles = nbTiles;

                // Game running 30 seconds
                totalSec = 30;

                // start game
                StartGame();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Starts a one-second timer. Its callback either ends the round or, on the main thread,
        /// decrements totalSec, updates the clock and applies the level's hiding rule. col and row
        /// are locals captured by the callback, so their values carry over from one tick to the
        /// next, which level 4 relies on.
        /// </summary>
        void StartGame()
        {
            int col = 0, row = 0;
            List<int> columns = null;

            // Levels 4 and 5 prepare a list of columns not yet cleared; only level 4 reads it,
            // removing each column once it is picked.
            if(level == 4 || level == 5)
            {
                columns = Enumerable.Range(0, nbRowOrCol).ToList();


            }

            // The callback checks this token and pauseFlag on every tick; returning false from a
            // Device.StartTimer callback stops that timer.
            var CTS = _CancellationTokenSource;

            try
            {
                // start timer
                Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                {
                    // the game is paused or stop
                    if (pauseFlag || CTS.IsCancellationRequested)
                        return false;

                    // end game
                    if ((nbSuccess == nbRowOrCol) || (countBallToTouch == nbRowOrCol) || (tappedTiles == nbTiles) || (totalSec <= 0) || (activeTiles <= 0))
                    {
                        // Reached on 7 correct taps, all 7 target balls gone, all 49 tapped, time
                        // up, or no tiles left shown.
                        StopGame();
                        return false;
                    }

                    // game screen
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            // Example: totalSec 30 becomes 29 and the label shows 00:29.
                            totalSec--;
                            TimeSpan t = TimeSpan.FromSeconds(totalSec);
                            timerLabel.Text = string.Format("{0:00}:{1:00}", t.Minutes, t.Seconds);

                            switch (level)
                            {
                                // Level 1 fades one column per tick, moving left to right and
                                // wrapping: with currentColumnLR at 0, column 0 is restored, the
                                // index becomes 1, and column 1 goes transparent.
                                case 1: // level 1 
                                    // Show the previous column again.
                                    for (int i = 0; i < nbRowOrCol; i++)
                                    {
                                        tiles[i, currentColumnLR].TileView.Opacity = 1;
                                    }

                                    // Hide the next column
                                    currentColumnLR = (++currentColumnLR) % nbRowOrCol;
                                    for (int i = 0; i < nbRowOrCol; i++)
                                    {
                                        tiles[i, currentColumnLR].TileView.Opacity = 0;
                                    }
                                    break;

                                // Level 2 fades two mirrored columns. When currentColumnLR moves
                                // from 1 to 2, columns 1 and 5 are restored and columns 2 and 4
                                // are faded; at 3 both indices name the middle column.
                                case 2: // level 2
                                    // Show the previous columns again.
                                    for (int i = 0; i < nbRowOrCol; i++)
                                    {
                                        tiles[i, currentColumnLR].TileView.Opacity = 1;
                                    }

                                    currentColumnRL = nbRowOrCol - 1 - currentColumnLR;
                                    for (int i = 0; i < nbRowOrCol; i++)
                                    {
                                        tiles[i, currentColumnRL].TileView.Opacity = 1;
                                    }

                                    // Hide the next columns
                                    currentColumnLR = (++currentColumnLR) % nbRowOrCol;
                                    for (int i = 0; i < nbRowOrCol; i++)
                                    {
                                        tiles[i, currentColumnLR].TileView.Opacity = 0;
                                    }

                                    currentColumnRL = nbRowOrCol - 1 - currentColumnLR;
                                    for (int i = 0; i < nbRowOrCol; i++)
                                    {
                                        tiles[i, currentColumnRL].TileView.Opacity = 0;
                                    }
                                    break;

                                // Level 3 hides one random tile per tick for the rest of the
                                // round; picking an already hidden tile changes nothing that tick.
                                case 3: // level 3
                                    col = random.Next(nbRowOrCol);
                                    row = random.Next(nbRowOrCol);

                                    if (tiles[row, col].TileView.IsVisible == true)
                                    {
                                        // A target ball hidden this way counts as gone, so the
                                        // round can end once every target has been tapped or
                                        // removed.
                                        if (tiles[row, col].Index == ballToTouchID)
                                            countBallToTouch++;

                                        tiles[row, col].TileView.IsVisible = false;
                                        activeTiles--;
                                    }
                                    break;

                                // Level 4 clears a random unused column over two ticks. After the
                                // decrement, an odd totalSec hides rows 3 to 6 and drops the
                                // column from the list, and the next even tick hides rows 0 to 2
                                // of the same col kept by the closure. Example: at 29 column 4
                                // loses its lower four tiles, and at 28 its upper three.
                                case 4: // level 4

                                    if( totalSec % 2 != 0)
                                    {
                                        col = columns[random.Next(columns.Count)];

                                        for (row = 3; row < nbRowOrCol; row++)
                                        {
                                            if (tiles[row, col].TileView.IsVisible == true)
                                            {
                                                if (tiles[row, col].Index == ballToTouchID)
                                                    countBallToTouch++;

                                                tiles[row, col].TileView.IsVisible = false;
                                                activeTiles--;
                                            }

                                        }
                                        columns.Remove(col);

                                    }

                                    else
                                    {
                                        for (row = 0; row < 3; row++)
                                        {
                                            if (tiles[row, col].TileView.IsVisible == true)
                                            {
                                                if (tiles[row, col].Index == ballToTouchID)
                                                    countBallToTouch++;

                                                tiles[row, col].TileView.IsVisible = false;
                                                activeTiles--;
                                            }

                                        }
                                    }
                                    break;

                                // Level 5 picks one random column in each row and hides that tile
                                // if it is shown and fully opaque, so up to 7 tiles vanish per
                                // tick.
                                case 5: // level 5
                                     for (row = 0; row < nbRowOrCol; row++)
                                     {
                                        col = random.Next(nbRowOrCol);

                                        if (tiles[row, col].TileView.Opacity == 1 && tiles[row, col].TileView.IsVisible == true)
                                        {
                                                tiles[row, col].TileView.IsVisible = false;
                                                activeTiles--;

                                                if (tiles[row, col].Index == ballToTouchID)
                                                    countBallToTouch++;
                                        }
                                     }
                                     break;

                            }
                    });

                    // keep the timer running
                    return true;
                });
            }
            catch (Exception ex)
            {
            }


        }

        /// <summary>
        /// Adds a bonus based on correct taps, time left and untapped tiles, then reopens the
        /// action sheet with the results and a Continue choice.
        /// </summary>
        private void StopGame()
        {
            try
            {

                // Integer arithmetic, evaluated left to right: nbSuccess 7, totalSec 12 and
                // tappedTiles 10 give 7 + 84/7 + 39*7/7 = 7 + 12 + 39 = 58; with nbSuccess 0 the
                // bonus is 0.
                bonusScore =  nbSuccess + totalSec * nbSuccess/ nbRowOrCol + (tiles.Length - tappedTiles)* nbSuccess / nbRowOrCol;

                score += bonusScore;
                scoreLabel.Text = "Score: " + score.ToString();

                OnActionSheetSimpleClicked("Score: " + score.ToString() + 
                    "\nBonus : " + bonusScore.ToString() + 
                    "\nSuccess : " + nbSuccess.ToString() + "/" + nbRowOrCol + 
                    "\nBonus : " + totalSec.ToString(), "Continue","");
            }
            catch (Exception ex)
            {
            }
        }

    }
}
