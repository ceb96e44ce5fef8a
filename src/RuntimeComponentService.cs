using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace ImageCompressorUI
{
    /// <summary>
    /// What Install reports while it downloads; ToString is the text shown in the status line.
    /// </summary>
    internal sealed class RuntimeProgress
    {
        public long BytesReceived { get; set; }
        public long? TotalBytes { get; set; }

        public override string ToString()
        {
            return "下载 " + MainForm.FormatSize(BytesReceived) + (TotalBytes.HasValue ? " / " + MainForm.FormatSize(TotalBytes.Value) : "");
        }
    }

    /// <summary>
    /// Finds, validates, remembers and installs the FFmpeg component.
    /// </summary>
    internal static class RuntimeComponentService
    {
        private const string ComponentFileName = "ffmpeg.exe";
        private const string SelectionFileName = "selected-ffmpeg.txt";

        public static string UserCacheDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImageCompressorUI"); }
        }

        /// <summary>
        /// Tries the component beside the program, the installed copy in the cache, then the
        /// remembered pick. A candidate that exists but fails the check hands its reason to
        /// onRejected. Returns the first one that passes, or null.
        /// </summary>
        public static string FindCompatible(string baseDirectory, string cacheDirectory, CancellationToken token, Action<string> onRejected)
        {
            string selectionFile = Path.Combine(cacheDirectory, SelectionFileName);
            string[] candidates =
            {
                Path.Combine(baseDirectory, ComponentFileName),
                Path.Combine(cacheDirectory, ComponentFileName),
                File.Exists(selectionFile) ? File.ReadAllText(selectionFile).Trim() : ""
            };
            foreach (string candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                if (candidate.Length == 0 || !File.Exists(candidate)) continue;
                try
                {
                    ValidateRuntime(candidate, token);
                    return Path.GetFullPath(candidate);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    if (onRejected != null) onRejected(candidate + "：" + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Throws with a readable reason unless the file runs, within 30 seconds, as an FFmpeg
        /// that has the mjpeg and png encoders.
        /// </summary>
        public static void ValidateRuntime(string path, CancellationToken token)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("找不到组件文件：" + path);
            var start = new ProcessStartInfo(path, "-hide_banner -encoders") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Process process;
            try { process = Process.Start(start); }
            catch (System.ComponentModel.Win32Exception ex) { throw new InvalidDataException("组件无法运行：" + ex.Message); }
            using (process)
            {
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                var watch = Stopwatch.StartNew();
                while (!process.WaitForExit(100))
                {
                    if (!token.IsCancellationRequested && watch.ElapsedMilliseconds < 30000) continue;
                    process.Kill();
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("组件检查超过 30 秒。");
                }
                if (process.ExitCode != 0) throw new InvalidDataException("组件运行失败，退出码 " + process.ExitCode + "。");
                if (!Regex.IsMatch(output.Result, @"\smjpeg\s") || !Regex.IsMatch(output.Result, @"\spng\s")) throw new InvalidDataException("组件不是包含 mjpeg 和 png 编码器的 FFmpeg。");
            }
        }

        /// <summary>
        /// Remembers a picked component for FindCompatible. IO errors reach the caller.
        /// </summary>
        public static void SaveSelection(string cacheDirectory, string path)
        {
            Directory.CreateDirectory(cacheDirectory);
            File.WriteAllText(Path.Combine(cacheDirectory, SelectionFileName), path);
        }

        /// <summary>
        /// Downloads the component from the address in the program's settings (the config file
        /// beside the program in baseDirectory), checks its SHA-256, puts it in the cache and
        /// validates it. On any failure, cancellation included, nothing is left in the cache.
        /// </summary>
        public static string Install(string baseDirectory, string cacheDirectory, CancellationToken token, Action<RuntimeProgress> progress)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(baseDirectory, "ImageCompressorUI.exe.config") };
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
            string url = settings["FfmpegDownloadUrl"]?.Value;
            string sha256 = settings["FfmpegSha256"]?.Value;
            if (String.IsNullOrWhiteSpace(url) || String.IsNullOrWhiteSpace(sha256)) throw new InvalidOperationException("软件配置中没有组件下载地址或校验值。");
            Directory.CreateDirectory(cacheDirectory);
            string download = Path.Combine(cacheDirectory, ComponentFileName + ".download");
            string target = Path.Combine(cacheDirectory, ComponentFileName);
            try
            {
                using (var client = new HttpClient())
                using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    var report = new RuntimeProgress { TotalBytes = response.Content.Headers.ContentLength };
                    using (Stream source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream file = File.Create(download))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = source.ReadAsync(buffer, 0, buffer.Length, token).GetAwaiter().GetResult()) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            file.Write(buffer, 0, read);
                            report.BytesReceived += read;
                            if (progress != null) progress(report);
                        }
                    }
                }
                string actual;
                using (FileStream file = File.OpenRead(download))
                using (SHA256 sha = SHA256.Create())
                    actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                if (!String.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("组件校验失败：SHA-256 不匹配。");
                File.Delete(target);
                File.Move(download, target);
                ValidateRuntime(target, token);
                return Path.GetFullPath(target);
            }
            catch
            {
                File.Delete(download);
                File.Delete(target);
                throw;
            }
        }
    }
}
