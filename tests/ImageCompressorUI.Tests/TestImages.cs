/*
 * Produces test images by running ffmpeg with a lavfi source filter, writing one file per call
 * into a given folder, and reads pixel sizes back through System.Drawing.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace ImageCompressorUI.Tests
{
    /// <summary>Test images made by this machine's ffmpeg from its built-in sources.</summary>
    internal static class TestImages
    {
        public static string Photo(string directory, string name)
        {
            // Noise over the test pattern at top quality makes a large photo that lossy
            // re-encoding is expected to shrink.
            return Make(directory, name, "testsrc2=s=320x240,noise=alls=30:allf=t,format=rgb24", "-q:v 1 -frames:v 1");
        }

        public static string Transparent(string directory, string name)
        {
            // The geq filter keeps the colours and sets alpha to 0 for columns left of 80, so the
            // left half of the 160-pixel-wide image is fully transparent.
            return Make(directory, name, "testsrc2=s=160x120,format=rgba,geq=r='r(X,Y)':g='g(X,Y)':b='b(X,Y)':a='if(lt(X,80),0,255)'", "-frames:v 1");
        }

        public static string Make(string directory, string name, string source, string options)
        {
            string path = Path.Combine(directory, name);
            // The command is started by name, so ffmpeg must be on PATH, and -y overwrites an
            // existing file of the same name.
            var start = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -f lavfi -i \"" + source + "\" " + options + " -y \"" + path + "\"") { UseShellExecute = false };
            // Waiting for exit makes sure the file is complete before its path is returned.
            using (Process process = Process.Start(start)) process.WaitForExit();
            return path;
        }

        public static Size PixelSize(string path)
        {
            using (Image image = Image.FromFile(path)) return image.Size;
        }
    }
}
