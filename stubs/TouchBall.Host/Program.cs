// The game host: does the phone platform's part for TouchBall on the console, on a page of 360x640
// or of the width and height given as arguments. It prints the screen, reads lines (a number clicks
// or taps, a button's text answers the open sheet, "exit" or the end of input leaves) and runs the
// Device timers in real time.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TouchBall.Host
{
    static class Program
    {
        static void Main(string[] args)
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
            var phone = new Phone(() => new App(), args.Length == 2 ? double.Parse(args[0]) : 360, args.Length == 2 ? double.Parse(args[1]) : 640);
            var shown = phone.Sheet;
            void Show(string text)
            {
                Console.WriteLine(text ?? phone.Screen());
                Console.WriteLine();
                shown = phone.Sheet;
            }
            Show(null);

            var done = false;
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
                {
                    var typed = line.Trim();
                    phone.Loop.Post(_ => Show(phone.Handle(typed)), null);
                }
                phone.Loop.Post(_ => done = true, null);
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            while (!done)
            {
                phone.Loop.RunPending(TimeSpan.FromMilliseconds(20));
                phone.Loop.Advance(clock.Elapsed - phone.Loop.Now);
                if (phone.Sheet != null && phone.Sheet != shown)
                    Show(null);
            }
        }
    }
}
