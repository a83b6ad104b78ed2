// Stand-in for the Unity player: registers the scenes (Scenes.cs), loads Splash and runs 60 frames a
// second until Application.Quit. With --replay FILE the simulator stand-in plays FILE into its
// shared-memory maps. Typed commands on standard input drive the headless UI
// (Commands.cs).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityPlayer
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            int replayArg = Array.IndexOf(args, "--replay");
            Simulator.Replay replay = replayArg >= 0 && replayArg + 1 < args.Length ? new Simulator.Replay(args[replayArg + 1]) : null;

            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Add(line);
            }) { IsBackground = true };
            reader.Start();

            Scenes.RegisterAll();
            Engine.Start();
            SceneManager.LoadScene("Splash");

            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (!Engine.QuitRequested)
            {
                while (commands.TryTake(out string command)) Commands.Run(command);
                replay?.Update(Time.realtimeSinceStartup);
                Engine.Step(FrameSeconds);
                frame++;
                int wait = (int)(frame * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0) Thread.Sleep(wait);
            }
            replay?.Dispose();
            Console.Out.Flush();
            return 0;
        }
    }
}
