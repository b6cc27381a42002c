/*
 * Runs FFmpeg's cropdetect filter over a video's key frames and reduces the reported rectangles to
 * one "width:height:x:y" string. Every distinct rectangle is counted. Those seen in more than 5%
 * of reports are kept, or the single most common one if none qualifies, and their bounding box is
 * returned. An empty string means FFmpeg printed no crop lines or the box came out empty.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JellyfinPlugin
{
    public static class CropHelper
    {
        public static async Task<string> DetectCropAsync(string filePath, double limit)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "ffmpeg",
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Użyj skip_frame=nokey, aby analizować tylko klatki kluczowe (I-frames)
            psi.ArgumentList.Add("-skip_frame");
            psi.ArgumentList.Add("nokey");
            psi.ArgumentList.Add("-i");
            psi.ArgumentList.Add(filePath);
            psi.ArgumentList.Add("-vf");
            // Invariant culture keeps the decimal point, so 0.15 is never written as 0,15 under a
            // locale that uses commas, which FFmpeg would misread. round=16 makes the reported
            // width and height multiples of 16.
            psi.ArgumentList.Add($"cropdetect=limit={limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}:round=16:reset=0");
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add("null");
            psi.ArgumentList.Add("-");

            using var process = new Process { StartInfo = psi };
            process.Start();
            
            // Cropdetect writes its reports to stderr. Reading that stream to the end before
            // waiting for exit keeps the pipe from filling and stalling FFmpeg.
            var output = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            var regex = new Regex(@"crop=([0-9]+):([0-9]+):([0-9]+):([0-9]+)");
            var matches = regex.Matches(output);

            // Liczymy wystąpienia każdej unikalnej wartości crop
            var counts = new ConcurrentDictionary<string, int>();
            var totalFrames = 0;
            foreach (Match m in matches)
            {
                var val = m.Value.Replace("crop=", "");
                counts.AddOrUpdate(val, 1, (_, count) => count + 1);
                totalFrames++;
            }

            if (totalFrames == 0)
            {
                return string.Empty;
            }

            // Zbieramy wyniki, które wystąpiły w ponad 5% zeskanowanych key frames
            var validResults = counts.Where(kvp => (double)kvp.Value / totalFrames > 0.05).ToList();

            // Reached only when no rectangle passes 5%, which takes at least 20 distinct values.
            if (!validResults.Any())
            {
                // Zachowawczy fallback - jeśli nie mamy twardego konsensusu, bierzemy najczęstszy
                validResults = counts.OrderByDescending(kvp => kvp.Value).Take(1).ToList();
            }

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxRight = 0;
            int maxBottom = 0;

            // Takes the union of the kept rectangles. For example, 1920:800:0:140 and
            // 1920:1040:0:20 give minX 0, minY 20, maxRight 1920 and maxBottom 1060, so the result
            // is 1920:1040:0:20, the smallest box holding both.
            foreach (var kvp in validResults)
            {
                var parts = kvp.Key.Split(':');
                if (parts.Length == 4 &&
                    int.TryParse(parts[0], out int w) &&
                    int.TryParse(parts[1], out int h) &&
                    int.TryParse(parts[2], out int x) &&
                    int.TryParse(parts[3], out int y))
                {
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxRight = Math.Max(maxRight, x + w);
                    maxBottom = Math.Max(maxBottom, y + h);
                }
            }

            int finalWidth = maxRight - minX;
            int finalHeight = maxBottom - minY;

            if (finalWidth <= 0 || finalHeight <= 0)
            {
                return string.Empty;
            }

            return $"{finalWidth}:{finalHeight}:{minX}:{minY}";
        }
    }
}
