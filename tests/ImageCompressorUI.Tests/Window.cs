using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageCompressorUI.Tests
{
    /// <summary>
    /// Drives the real MainForm on the test thread: shows it, pumps its messages until its
    /// startup component check is done, and reaches its private controls by name.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private readonly SynchronizationContext previous = SynchronizationContext.Current;
        public readonly MainForm Form;

        public Window(string baseDirectory, string cacheDirectory, Func<DialogResult> consent, Func<string> picker = null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MainForm { ComponentBaseDirectory = baseDirectory, ComponentCacheDirectory = cacheDirectory, ComponentConsent = consent, ComponentPicker = picker };
            string startNote = Note;
            Form.Show();
            WaitFor(() => Note != startNote && !Field<bool>("componentBusy"));
        }

        public string Status { get { return Field<Label>("statusLabel").Text; } }
        public string Note { get { return Field<Label>("noteLabel").Text; } }
        public DataGridView Grid { get { return Field<DataGridView>("jobGrid"); } }

        public T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public void Set(string name, object value)
        {
            typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value);
        }

        public void Add(params string[] paths)
        {
            typeof(MainForm).GetMethod("AddFiles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { paths });
        }

        public void Click(string button)
        {
            Field<RoundedButton>(button).PerformClick();
        }

        /// <summary>Runs the queue with 执行 and waits until the button reads 完成.</summary>
        public void Execute()
        {
            Click("executeButton");
            WaitFor(() => Field<bool>("queueFinished"));
        }

        public string Cell(int row, int column)
        {
            return (string)Grid.Rows[row].Cells[column].Value;
        }

        public void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(120);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("窗口未进入预期状态：" + Status);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        /// <summary>A new empty folder under the system temp folder.</summary>
        public static string TempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "icu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A program folder holding the stand-in ffmpeg.exe (the launcher that passes its
        /// arguments on to this machine's ffmpeg), so the startup check finds it beside the program.
        /// </summary>
        public static string ProgramDirectoryWithFfmpeg()
        {
            string directory = TempDirectory();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FfmpegLauncher.exe"), Path.Combine(directory, "ffmpeg.exe"));
            return directory;
        }

        /// <summary>A window whose startup check finds FFmpeg beside the program.</summary>
        public static Window Ready()
        {
            return new Window(ProgramDirectoryWithFfmpeg(), TempDirectory(), () => { throw new InvalidOperationException("不应询问"); });
        }
    }
}
