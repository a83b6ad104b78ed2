using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Ionic.Zlib;

namespace TrackMap.Tests
{
    /// <summary>
    /// An LMU install at the first Steam folder the app searches: a Windows path, which on Linux
    /// names a folder under the current directory (a fresh temp folder while this lives).
    /// </summary>
    public sealed class LmuFolder : IDisposable
    {
        public const string SteamFolder = @"C:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate";

        /// <summary>Three main-track waypoints, one pit-lane waypoint.</summary>
        public const string Aiw =
            "number_waypoints=4\nlap_length=5793.5\npitlanes=1\n" +
            "wp_pos=(0.0,1.0,0.0)\nwp_score=(0,0.0)\nwp_branchID=(0)\n" +
            "wp_pos=(100.5,1.0,50.25)\nwp_score=(0,112.3)\nwp_branchID=(0)\n" +
            "wp_pos=(200.0,1.0,0.0)\nwp_score=(0,223.6)\nwp_branchID=(0)\n" +
            "wp_pos=(50.0,1.0,-10.0)\nwp_branchID=(1)\n";

        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string temp = Path.Combine(Path.GetTempPath(), "lmu-" + Guid.NewGuid().ToString("N"));

        public readonly string Root;

        public LmuFolder()
        {
            Directory.CreateDirectory(temp);
            Environment.CurrentDirectory = temp;
            Root = Path.GetFullPath(SteamFolder);
            Directory.CreateDirectory(Path.Combine(Root, "Installed", "Locations"));
        }

        /// <summary>A track's archive at Installed/Locations/LOCATION/MAS holding one AIW.</summary>
        public string Track(string location, string mas, string aiwName, bool compress = false)
        {
            string path = Path.Combine(Root, "Installed", "Locations", location, mas);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteMas(path, (aiwName, Encoding.ASCII.GetBytes(Aiw), compress));
            return path;
        }

        /// <summary>
        /// A MAS archive as LmuMasReader reads it with its key tables as they are (empty): the
        /// format tag as is, the entry table under the mask the reader then takes off.
        /// </summary>
        public static void WriteMas(string path, params (string name, byte[] data, bool compress)[] entries)
        {
            var table = new byte[entries.Length * 256];
            var body = new MemoryStream();
            for (int i = 0; i < entries.Length; i++)
            {
                byte[] stored = entries[i].compress ? ZlibStream.CompressBuffer(entries[i].data) : entries[i].data;
                Encoding.ASCII.GetBytes(entries[i].name).CopyTo(table, i * 256 + 16);
                BitConverter.GetBytes(entries[i].data.Length).CopyTo(table, i * 256 + 252);
                BitConverter.GetBytes(stored.Length).CopyTo(table, i * 256 + 248);
                body.Write(stored, 0, stored.Length);
            }
            for (int i = 0; i < table.Length; i++) table[i] ^= (byte)((ulong)i >> (i & 63));

            using (var file = new BinaryWriter(File.Create(path)))
            {
                file.Write(Encoding.ASCII.GetBytes("LMU100_MAS_2.90\0"));
                file.Write(new byte[8 + 96]);
                file.Write(table.Length);
                file.Write(table);
                file.Write(body.ToArray());
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }
    }

    /// <summary>An overlay's end of a pipe: connects, collects the lines, reconnects when dropped.</summary>
    public sealed class PipeLines : IDisposable
    {
        private readonly List<string> lines = new List<string>();
        private volatile bool stopped;

        public PipeLines(string pipeName)
        {
            new Thread(() =>
            {
                while (!stopped)
                {
                    try
                    {
                        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                        {
                            pipe.Connect(500);
                            var reader = new StreamReader(pipe);
                            string line;
                            while (!stopped && (line = reader.ReadLine()) != null)
                            {
                                lock (lines) lines.Add(line);
                            }
                        }
                    }
                    catch (Exception) { }
                    Thread.Sleep(50);
                }
            }) { IsBackground = true }.Start();
        }

        public List<string> Lines
        {
            get { lock (lines) return new List<string>(lines); }
        }

        public void Dispose() => stopped = true;
    }

    /// <summary>
    /// The overlay cannot run here (WPF): a script where the app looks for HyperLapsOverlay.exe
    /// notes its process id in its working folder and waits.
    /// </summary>
    public sealed class FakeOverlay : IDisposable
    {
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Overlay");
        public static readonly string Exe = Path.Combine(Folder, "HyperLapsOverlay.exe");
        private static readonly string PidFile = Path.Combine(Folder, "started");

        public FakeOverlay()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Exe, "#!/bin/sh\necho $$ > started\nexec sleep 60\n");
            Process.Start("chmod", "+x \"" + Exe + "\"").WaitForExit();
        }

        public int? Pid => File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile).Trim(), out int pid) ? pid : (int?)null;

        public bool Running
        {
            get
            {
                try { return Pid is int pid && !Process.GetProcessById(pid).HasExited; }
                catch (ArgumentException) { return false; }
            }
        }

        public void Dispose()
        {
            if (Running) Process.GetProcessById(Pid.Value).Kill();
            Directory.Delete(Folder, true);
        }
    }
}
