using System.Diagnostics;
using JellyfinHost;
using Microsoft.AspNetCore.Builder;

// Plugin.Instance is static, and every stand-in server listens on the same port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyfinPlugin.Tests
{
    /// <summary>
    /// A temp folder holding the stand-in server's data and media folders.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// The picture rectangle of the clips that <see cref="AddClip"/> makes.
        /// </summary>
        public const string ClipCrop = "640:272:0:44";

        public TestFolder()
        {
            Directory.CreateDirectory(Media);
        }

        public static HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:8096") };

        public string Root { get; } = Directory.CreateTempSubdirectory("blackbar").FullName;

        public string Media => Path.Combine(Root, "media");

        public string Data => Path.Combine(Root, "data");

        public string Wrapper => Path.Combine(Data, "plugins", "BlackBarRemover", "ffmpeg-wrapper.sh");

        /// <summary>
        /// Builds the stand-in server on this folder as its start command does.
        /// </summary>
        public WebApplication Server(string ffmpeg = "/usr/bin/ffmpeg")
        {
            return JellyfinServer.Build(new[] { "--datadir", Data, "--media", Media, "--ffmpeg", ffmpeg });
        }

        /// <summary>
        /// Makes a 640x272 picture padded with black bars to 640x360, keyframes every 10 frames.
        /// </summary>
        public async Task<string> AddClip(string name)
        {
            var path = Path.Combine(Media, name);
            await Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=640x272:rate=25:duration=2",
                "-vf", "pad=640:360:0:44:black", "-g", "10", "-pix_fmt", "yuv420p", path);
            return path;
        }

        /// <summary>
        /// Runs a program to its end and gives what it printed on stdout.
        /// </summary>
        public static async Task<string> Run(string fileName, params string[] args)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true })!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return output;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
