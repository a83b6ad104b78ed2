/*
 * Writes temporary WAV files for the microphone: Speak runs espeak-ng and waits for it to write
 * the file, and Silence writes a 16 kHz mono 16-bit PCM file of zeros. Both return a unique path
 * in the temp folder and leave the file there.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TrackMap.Tests
{
    /// <summary>WAV files for the microphone stand-in: spoken words (espeak-ng) or silence.</summary>
    public static class Wav
    {
        public static string Speak(string words)
        {
            string path = Path.Combine(Path.GetTempPath(), "speech-" + Guid.NewGuid().ToString("N") + ".wav");
            using (Process espeak = Process.Start(new ProcessStartInfo("espeak-ng", $"-v en-us -s 160 -w \"{path}\" \"{words}\"") { UseShellExecute = false }))
            {
                espeak.WaitForExit();
            }
            return path;
        }

        public static string Silence(double seconds)
        {
            string path = Path.Combine(Path.GetTempPath(), "silence-" + Guid.NewGuid().ToString("N") + ".wav");
            // 16000 samples per second at two bytes each: 0.5 s gives 8000 samples, 16000 data
            // bytes and a RIFF size of 16036.
            int samples = (int)(16000 * seconds);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts every byte after this field: 36 bytes of header plus the
                // data.
                writer.Write(36 + samples * 2);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(16000);
                // Byte rate 32000 is 16000 samples times 2 bytes; the next value, 2, is the bytes
                // per sample frame.
                writer.Write(32000);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                writer.Write(samples * 2);
                writer.Write(new byte[samples * 2]);
            }
            return path;
        }
    }
}
