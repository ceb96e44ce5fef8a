using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ImageCompressorUI.Tests
{
    public class ComponentTests
    {
        private static readonly byte[] Launcher = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FfmpegLauncher.exe"));

        /// <summary>
        /// Serves body on a free loopback port until disposed, and writes a program folder whose
        /// config points the download at it with the given SHA-256.
        /// </summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string ProgramDirectory = Window.TempDirectory();

            public Server(byte[] body, string sha256)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        context.Response.ContentLength64 = body.Length;
                        try { context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } catch (Exception) { }
                    }
                });
                File.WriteAllText(Path.Combine(ProgramDirectory, "ImageCompressorUI.exe.config"), "<configuration><appSettings><add key=\"FfmpegDownloadUrl\" value=\""
                    + url + "ffmpeg.exe\" /><add key=\"FfmpegSha256\" value=\"" + sha256 + "\" /></appSettings></configuration>");
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        [Fact]
        public void YesDownloadsAndVerifiesTheComponentAndTheNextStartFindsIt()
        {
            string cache = Window.TempDirectory();
            using (var server = new Server(Launcher, Sha256(Launcher)))
            {
                using (var window = new Window(server.ProgramDirectory, cache, () => DialogResult.Yes))
                {
                    Assert.StartsWith("组件已就绪", window.Note);
                    Assert.Equal(Path.Combine(cache, "ffmpeg.exe"), window.Field<string>("ffmpegPath"));
                }
                using (var window = new Window(server.ProgramDirectory, cache, () => { throw new InvalidOperationException("不应询问"); }))
                    Assert.StartsWith("组件已就绪", window.Note);
            }
        }

        [Fact]
        public void NoValidatesThePickedFileAndRemembersIt()
        {
            string cache = Window.TempDirectory();
            string text = Path.Combine(Window.TempDirectory(), "ffmpeg.exe");
            File.WriteAllText(text, "不是程序");
            using (var window = new Window(Window.TempDirectory(), cache, () => DialogResult.No, () => text))
                Assert.StartsWith("组件准备失败：", window.Note);
            string picked = Path.Combine(Window.ProgramDirectoryWithFfmpeg(), "ffmpeg.exe");
            using (var window = new Window(Window.TempDirectory(), cache, () => DialogResult.No, () => picked))
                Assert.StartsWith("组件已就绪", window.Note);
            using (var window = new Window(Window.TempDirectory(), cache, () => { throw new InvalidOperationException("不应询问"); }))
                Assert.Equal(picked, window.Field<string>("ffmpegPath"));
        }

        [Fact]
        public void RejectedCandidateGivesItsReasonAndTheNextIsTried()
        {
            string programDirectory = Window.TempDirectory();
            File.WriteAllText(Path.Combine(programDirectory, "ffmpeg.exe"), "不是程序");
            string cache = Window.ProgramDirectoryWithFfmpeg();
            string reason = null;
            string found = RuntimeComponentService.FindCompatible(programDirectory, cache, CancellationToken.None, message => reason = message);
            Assert.Equal(Path.Combine(cache, "ffmpeg.exe"), found);
            Assert.Contains(Path.Combine(programDirectory, "ffmpeg.exe"), reason);
        }

        [Fact]
        public void WrongHashOrCancellationLeavesNothingInTheCache()
        {
            string cache = Window.TempDirectory();
            using (var server = new Server(Launcher, new string('0', 64)))
                Assert.Throws<InvalidDataException>(() => RuntimeComponentService.Install(server.ProgramDirectory, cache, CancellationToken.None, null));
            Assert.Empty(Directory.GetFiles(cache));

            var large = new byte[8 * 1024 * 1024];
            using (var server = new Server(large, Sha256(large)))
            using (var cancellation = new CancellationTokenSource())
                Assert.ThrowsAny<OperationCanceledException>(() => RuntimeComponentService.Install(server.ProgramDirectory, cache, cancellation.Token, progress => cancellation.Cancel()));
            Assert.Empty(Directory.GetFiles(cache));
        }
    }
}
