/*
 * Plays TouchBall through the text Phone host. Each helper reads the rendered screen, takes a
 * target number from it and feeds that number back through Handle, while Tick moves the main
 * loop's clock so the game's timers run. The tests cover a won round and its score, a wrong-colour
 * tap, the pause menu, writing the best score to Score.txt, and how many balls each level hides
 * after one second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TouchBall.Host;
using Xunit;
using static TouchBall.Tests.ScreenTests;

namespace TouchBall.Tests
{
    public class GameTests
    {
        // The balls the grid shows, with the number to tap each.
        static List<(string Number, string Colour)> Balls(Phone phone)
        {
            // Phone.Ball pads each cell as a four-wide number and a colour, so the lookbehind
            // skips digits inside other text. A hidden ball renders as "." and is left out here,
            // although it keeps its number.
            return Regex.Matches(phone.Screen(), @"(?<= )(\d+) ([A-Z][a-z]+) ").Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();
        }

        static string Asked(Phone phone)
        {
            // The asked colour is the Image whose resource name ends in Ball: <RedBall> gives Red.
            return Regex.Match(phone.Screen(), @"<(\w+)Ball>").Groups[1].Value;
        }

        static Phone NewGame(string scores = null, int level = 1)
        {
            var phone = Start(scores);
            Click(phone, "Setting");
            Click(phone, "Level" + level);
            Click(phone, "Play");
            // Choosing a level returns to Home, as ScreenTests show, so Play opens the start sheet
            // from there. A null from Handle means the sheet accepted the choice.
            Assert.Null(phone.Handle("New game"));
            return phone;
        }

        static void Tick(Phone phone, int seconds = 1)
        {
            // Timers fire only when the loop's clock is moved, so nothing counts down between
            // calls.
            phone.Loop.Advance(TimeSpan.FromSeconds(seconds));
        }

        // Taps the seven balls of the asked colour, then lets the round end on the next second.
        static string WinRound(Phone phone, List<(string Number, string Colour)> balls = null)
        {
            // ToList renders every screen the Asked calls need before the first tap. Handle
            // presses the Targets of the last rendering, so all the numbers refer to one layout.
            // Passing an earlier list lets balls that are now hidden be tapped by their number.
            foreach (var ball in (balls ?? Balls(phone)).Where(b => b.Colour == Asked(phone)).ToList())
                Assert.Null(phone.Handle(ball.Number));
            Tick(phone);
            return phone.Screen();
        }

        [Fact]
        public void ARoundEndsAtSevenSuccessesWithItsBonusAndContinueKeepsTheScore()
        {
            var phone = Start();
            // The sheet's empty choice is shown as "".
            Assert.EndsWith("== ?  ==\n> New game\n> Continue game\n> \"\"\n> Quit", Click(phone, "Play"));
            Assert.Null(phone.Handle("New game"));
            var balls = Balls(phone);
            Assert.Equal(49, balls.Count);
            // 49 balls make the 7x7 grid: seven colours with seven balls each.
            Assert.Equal(7, balls.GroupBy(b => b.Colour).Count(colour => colour.Count() == 7));
            Assert.Contains(balls, b => b.Colour == Asked(phone));

            Tick(phone);
            // After one second the countdown reads 00:29, and level 1 has hidden one column: 49 -
            // 7 = 42.
            Assert.Contains("Score: 0  Success : 0/7  00:29", phone.Screen());
            Assert.Equal(42, Balls(phone).Count);

            // The hidden column's balls still take a tap. 7 successes at 29 s left, 7 tapped: 7 + 29 + 42.
            Assert.EndsWith("== Score: 78\nBonus : 78\nSuccess : 7/7\nBonus : 29 ==\n> Continue\n> \"\"\n> \"\"\n> Quit", WinRound(phone, balls));
            Assert.Null(phone.Handle("Continue"));
            // Continue keeps the 78 but resets successes to 0/7 and refills all 49 cells.
            Assert.Contains("Score: 78  Success : 0/7", phone.Screen());
            Assert.Equal(49, Balls(phone).Count);
        }

        [Fact]
        public void ABallOfAnotherColourVanishesWithoutSuccess()
        {
            var phone = NewGame();
            var other = Balls(phone).First(b => b.Colour != Asked(phone));
            Assert.Null(phone.Handle(other.Number));
            Assert.Equal(48, Balls(phone).Count);
            Assert.Contains("Success : 0/7", phone.Screen());
        }

        [Fact]
        public void MenuPausesAndOffersResumeRestartAndQuit()
        {
            var phone = NewGame();
            Tick(phone, 2);
            // Two ticks bring the timer to 00:28. The three ticks below pass with the menu open
            // and leave it there, so the menu pauses the countdown.
            Assert.EndsWith("== What do you want to do? ==\n> Resume\n> Restart\n> \"\"\n> Quit", Click(phone, "MenuGame"));
            Tick(phone, 3);
            Assert.Contains("00:28", phone.Screen());
            Assert.Null(phone.Handle("Resume"));
            Tick(phone);
            Assert.Contains("00:27", phone.Screen());

            Click(phone, "MenuGame");
            Tick(phone);
            Assert.Null(phone.Handle("Restart"));
            Tick(phone);
            // Restart begins the 30-second count again: one tick shows 00:29.
            Assert.Contains("00:29", phone.Screen());

            Click(phone, "MenuGame");
            Tick(phone);
            Assert.Null(phone.Handle("Quit"));
            Assert.Equal("(Vertical)\n<Logo>\n[1 About]  [2 Setting]\n[3 Scores]  [4 Play]", phone.Screen());
        }

        [Fact]
        public void QuitWritesABetterScoreOnlyAndScoresShowsIt()
        {
            // The file holds one best score per line, level 1 first. 79 beats 5, so only the first
            // line changes.
            var phone = NewGame("5\n0\n0\n0\n900\n");
            WinRound(phone);
            Assert.Null(phone.Handle("Quit"));
            Assert.Equal("79\n0\n0\n0\n900\n", File.ReadAllText(ScoreFile));
            Assert.EndsWith("1              79\n[1 Back]", Click(phone, "Scores"));

            // Level 5's 900 is not beaten, so the file stays as it was.
            phone = NewGame("0\n0\n0\n0\n900\n", level: 5);
            WinRound(phone);
            Assert.Null(phone.Handle("Quit"));
            Assert.Equal("0\n0\n0\n0\n900\n", File.ReadAllText(ScoreFile));
        }

        [Theory]
        [InlineData(1, 42)] // one column blinks out
        [InlineData(2, 35)] // two mirrored columns
        [InlineData(3, 48)] // a random ball
        [InlineData(4, 45)] // the lower half of a column
        [InlineData(5, 42)] // a ball of each row
        public void EachLevelHidesBallsEverySecond(int level, int shown)
        {
            var phone = NewGame(level: level);
            Tick(phone);
            // Shown is 49 minus the balls the level hid. For example, level 4's 45 means four
            // balls of one column.
            Assert.Equal(shown, Balls(phone).Count);
        }
    }
}
