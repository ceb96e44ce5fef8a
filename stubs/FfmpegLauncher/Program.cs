// Stand-in for the Windows ffmpeg.exe that the component download server serves, which can't
// run here: a managed launcher that Mono starts even without an execute bit. It passes its
// arguments on to this machine's ffmpeg and returns its exit code.
using System.Diagnostics;
using System.Linq;

namespace FfmpegLauncher
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
            using (Process process = Process.Start(new ProcessStartInfo("ffmpeg", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
