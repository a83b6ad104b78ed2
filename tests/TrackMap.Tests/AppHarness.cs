using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityPlayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackMap.Tests
{
    /// <summary>
    /// One run of the app in this process: its own data folder, the scenes registered by the
    /// player's builders, the log collected, and frames stepped at 60 per second.
    /// </summary>
    public sealed class AppHarness : IDisposable
    {
        public const float Frame = 1f / 60f;

        public readonly string DataPath;
        public readonly List<string> Log = new List<string>();
        private Simulator.Replay replay;
        private float replayStart;

        public AppHarness(string hostMap = null)
        {
            DataPath = Path.Combine(Path.GetTempPath(), "trackmap-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", hostMap);
            Engine.Reset();
            Scenes.RegisterAll();
            Engine.Start();
            Application.logMessageReceived += OnLog;
        }

        public void Load(string scene) => SceneManager.LoadScene(scene);

        /// <summary>Closes the app and the simulator and starts the app again on the same data folder.</summary>
        public void Restart()
        {
            Engine.Reset();
            replay?.Dispose();
            replay = null;
            lock (Log) Log.Clear();
            Scenes.RegisterAll();
            Engine.Start();
        }

        /// <summary>Starts the simulator stand-in on a recording (header row first).</summary>
        public void Replay(params string[] recording)
        {
            replay = new Simulator.Replay(recording);
            replayStart = Time.realtimeSinceStartup;
            replay.Update(0);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Step();
        }

        /// <summary>Steps frames until the replay time reaches the given second.</summary>
        public void RunTo(double seconds)
        {
            while (Time.realtimeSinceStartup - replayStart < seconds) Step();
        }

        /// <summary>The [Radio] lines the engineer said, in order.</summary>
        public List<string> Radio
        {
            get { lock (Log) return Log.Where(l => l.StartsWith("[Radio] ")).Select(l => l.Substring(8)).ToList(); }
        }

        private void Step()
        {
            replay?.Update(Time.realtimeSinceStartup - replayStart);
            Engine.Step(Frame);
        }

        /// <summary>Steps frames until the condition holds; web answers arrive in real time.</summary>
        public void Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Step();
                Thread.Sleep(1);
            }
        }

        public T Element<T>(string name) where T : VisualElement => Commands.Find(name) as T;

        public string Text(string name) => Element<TextElement>(name)?.text;

        public bool Logged(string fragment) => Log.Any(l => l.Contains(fragment));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Engine.Reset();
            replay?.Dispose();
            Environment.SetEnvironmentVariable("UNITY_HOST_MAP", null);
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }

        private void OnLog(string message, string stackTrace, LogType type)
        {
            lock (Log) Log.Add(message);
        }
    }
}
