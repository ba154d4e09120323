// The start: does the host's part (boot the plugin, start a run as Senna) and feeds standard input to the game's console.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Runs the game in real time. Each line of standard input goes to the console; `wait N` holds the lines after
    /// it for N seconds of run time; `quit`, or the end of input once every wait is over, ends the run.
    /// </summary>
    internal static class Program
    {
        private const double FrameSeconds = 1.0 / 60, MaxStepSeconds = 1.0 / 3;

        private static int Main()
        {
            StandIn.Host.Boot(typeof(SennaRelicCannon.Plugin).Assembly);
            StandIn.Host.StartRun("SennaSurvivor", 3);

            var lines = new ConcurrentQueue<string>();
            bool inputEnded = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) lines.Enqueue(line);
                Volatile.Write(ref inputEnded, true);
            }) { IsBackground = true };
            reader.Start();

            double runTime = 0, holdUntil = 0;
            var clock = Stopwatch.StartNew();
            double last = clock.Elapsed.TotalSeconds;
            while (true)
            {
                while (runTime >= holdUntil && lines.TryDequeue(out string line))
                {
                    string command = line.Trim();
                    if (command.Length == 0) continue;
                    if (command == "quit") return 0;
                    string[] words = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words[0] == "wait")
                    {
                        if (words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds >= 0)
                            holdUntil = runTime + seconds;
                        else System.Console.WriteLine("usage: wait <seconds>");
                        continue;
                    }
                    RoR2.Console.instance.SubmitCmd(command);
                }
                if (Volatile.Read(ref inputEnded) && lines.IsEmpty && runTime >= holdUntil) return 0;

                // Real time drives the run; a stalled machine advances at most MaxStepSeconds per step.
                double now = clock.Elapsed.TotalSeconds, step = Math.Min(now - last, MaxStepSeconds);
                last = now;
                if (step > 0) { StandIn.Engine.Step((float)step); runTime += step; }
                double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
    }
}
