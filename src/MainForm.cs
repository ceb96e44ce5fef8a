/*
 * Main window that gathers image files, one Markdown document, or one presentation into a job
 * list, then compresses them on a worker thread. The user picks smart or strict-lossless mode and,
 * in smart mode, an alpha policy and a quality level. PrepareComponentAsync finds, lets the user
 * pick, or installs FFmpeg; it runs at startup and again before a smart-mode run that lacks a
 * usable path. The three kinds of input never share one queue: presentationPath or markdownPlan
 * decides which branch ProcessQueue runs, and AddFiles refuses any mix. Worker code reaches the
 * controls only through Ui, and each queue ends by setting queueFinished, so the next add or
 * execute click starts a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ImageCompressorUI
{
    /// <summary>
    /// Single window of the tool; every piece of state below is read and written on the UI thread,
    /// except where a queue method runs on the thread pool.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Current queue in display order, rebuilt into the grid by RefreshJobGrid; the worker
        /// thread changes job fields in place while a run is active.
        /// </summary>
        private readonly List<ImageJob> jobs = new List<ImageJob>();

        private readonly RoundedPanel mainPanel;
        private readonly DashedPanel dropPanel;
        private readonly Label titleLabel;
        private readonly Label hintLabel;
        private readonly Label dropTitleLabel;
        private readonly DataGridView jobGrid;

        private readonly RoundedButton addButton;
        private readonly RoundedButton smartButton;
        private readonly RoundedButton strictButton;
        private readonly ComboBox alphaCombo;
        private readonly ComboBox qualityCombo;
        private readonly RoundedButton outputDirButton;
        private readonly RoundedButton executeButton;
        private readonly RoundedButton proButton;
        private readonly Label statusLabel;
        private readonly Label noteLabel;

        /// <summary>
        /// Null or blank means outputs go beside each source file; OutputLocationText and the queue
        /// methods pass it straight through.
        /// </summary>
        private string customOutputDirectory;
        /// <summary>
        /// Full path of a validated FFmpeg executable, or null when none is ready; only a
        /// successful PrepareComponentAsync sets it.
        /// </summary>
        private string ffmpegPath;
        /// <summary>
        /// Non-null puts the window in Markdown mode: the jobs are that document's referenced
        /// images, and no other files may be added.
        /// </summary>
        private MarkdownDocumentPlan markdownPlan;
        /// <summary>
        /// Non-null puts the window in presentation mode with exactly one job; it is cleared only
        /// by ClearJobs.
        /// </summary>
        private string presentationPath;
        private bool isRunning;
        /// <summary>
        /// Set when a queue finishes; the next add or execute click first clears the list, and the
        /// execute button reads as the finished state until then.
        /// </summary>
        private bool queueFinished;
        /// <summary>
        /// True while PrepareComponentAsync runs; adding files, starting a run and closing the
        /// window are all blocked or deferred while it is set.
        /// </summary>
        private bool componentBusy;
        /// <summary>
        /// Set when the user tries to close during component preparation; the finally block of
        /// PrepareComponentAsync then calls Close again.
        /// </summary>
        private bool closeAfterComponentSetup;
        private CancellationTokenSource componentCancellation;
        private ProcessingMode processingMode = ProcessingMode.Smart;
        private QualityChoice quality = QualityChoice.Balanced;
        private AlphaOutputPolicy alphaPolicy = AlphaOutputPolicy.PngLossless;
        /// <summary>
        /// Shared tooltip that shows the full, possibly truncated note text over the note and
        /// status labels.
        /// </summary>
        private readonly ToolTip componentToolTip = new ToolTip { AutoPopDelay = 15000 };
        /// <summary>
        /// Component directories and the hooks below can be replaced by other code; each hook left
        /// null falls back to the dialog or installer call in this class.
        /// </summary>
        internal string ComponentBaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        internal string ComponentCacheDirectory = RuntimeComponentService.UserCacheDirectory;
        internal Func<DialogResult> ComponentConsent;
        internal Func<string> ComponentPicker;
        internal Func<CancellationToken,Action<RuntimeProgress>,string> ComponentInstaller;

        /// <summary>
        /// Builds the controls top to bottom, wires events, then applies the default mode, which
        /// also lays the controls out.
        /// </summary>
        public MainForm()
        {
            Text = "YBB图片压缩";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(960, 600);
            MinimumSize = new Size(860, 560);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            ShowIcon = false;
            AllowDrop = true;

            mainPanel = new RoundedPanel { Dock = DockStyle.Fill, Radius = 0, BorderWidth = 0, DrawBorder = false, BackColor = Color.White };
            Controls.Add(mainPanel);

            titleLabel = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(35, 35, 35),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "YBB图片压缩"
            };
            mainPanel.Controls.Add(titleLabel);

            proButton = new RoundedButton
            {
                Size = new Size(132, 40),
                Radius = 12,
                BorderWidth = 2,
                BackColor = Color.FromArgb(55, 55, 55),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
                Text = "升级 Pro"
            };
            mainPanel.Controls.Add(proButton);

            dropPanel = new DashedPanel
            {
                Radius = 15,
                BorderWidth = 2,
                BorderColor = Color.Black,
                BackColor = Color.FromArgb(218, 218, 218),
                AllowDrop = true
            };
            mainPanel.Controls.Add(dropPanel);

            dropTitleLabel = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(65, 65, 65),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "待处理文件"
            };
            dropPanel.Controls.Add(dropTitleLabel);

            addButton = new RoundedButton
            {
                Radius = 11,
                BorderWidth = 1,
                BorderColor = Color.FromArgb(50, 50, 50),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(45, 45, 45),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point),
                Text = "+ 添加文件"
            };
            dropPanel.Controls.Add(addButton);

            hintLabel = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(140, 140, 140),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = DefaultHintText()
            };
            dropPanel.Controls.Add(hintLabel);

            jobGrid = CreateJobGrid();
            dropPanel.Controls.Add(jobGrid);

            smartButton = CreateOptionButton("智能处理");
            strictButton = CreateOptionButton("严格无损");
            mainPanel.Controls.Add(smartButton);
            mainPanel.Controls.Add(strictButton);

            // Index 0 of the alpha list matches the PngLossless default of alphaPolicy, and
            // SelectAlphaPolicy maps index 1 to the slight-loss policy.
            alphaCombo = CreateComboBox(new[] { "PNG（无损，兼容优先）", "PNG（轻度有损，小体积）" });
            qualityCombo = CreateComboBox(new[] { "高质量", "均衡", "小体积" });
            // Index 1 matches the Balanced default of quality; handlers are attached later, so
            // this setting raises no SelectQuality call.
            qualityCombo.SelectedIndex = 1;
            mainPanel.Controls.Add(alphaCombo);
            mainPanel.Controls.Add(qualityCombo);

            outputDirButton = CreateOptionButton("自定义保存");
            outputDirButton.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point);
            mainPanel.Controls.Add(outputDirButton);

            executeButton = new RoundedButton
            {
                Radius = 15,
                BorderWidth = 2,
                BackColor = Color.FromArgb(210, 210, 210),
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Microsoft YaHei UI", 20F, FontStyle.Regular, GraphicsUnit.Point),
                Text = "执行"
            };
            mainPanel.Controls.Add(executeButton);

            statusLabel = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(120, 120, 120),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Text = OutputLocationText()
            };
            mainPanel.Controls.Add(statusLabel);

            noteLabel = new Label
            {
                AutoSize = false,
                ForeColor = Color.FromArgb(78, 93, 110),
                BackColor = Color.FromArgb(237, 242, 248),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = SmartModeNote()
            };
            mainPanel.Controls.Add(noteLabel);

            addButton.Click += AddButtonClick;
            smartButton.Click += delegate { SelectProcessingMode(ProcessingMode.Smart); };
            strictButton.Click += delegate { SelectProcessingMode(ProcessingMode.StrictLossless); };
            alphaCombo.SelectedIndexChanged += delegate { SelectAlphaPolicy(); };
            qualityCombo.SelectedIndexChanged += delegate { SelectQuality(); };
            outputDirButton.Click += OutputDirButtonClick;
            executeButton.Click += ExecuteButtonClick;
            proButton.Click += ProButtonClick;

            // The same drag handlers are attached to the form and to each control that covers it,
            // because a drop is raised on whichever control is under the cursor.
            DragEnter += FilesDragEnter;
            DragDrop += FilesDragDrop;
            dropPanel.DragEnter += FilesDragEnter;
            dropPanel.DragDrop += FilesDragDrop;
            hintLabel.DragEnter += FilesDragEnter;
            hintLabel.DragDrop += FilesDragDrop;
            jobGrid.DragEnter += FilesDragEnter;
            jobGrid.DragDrop += FilesDragDrop;
            Resize += delegate { LayoutControls(); };
            // Component checking waits until the window is shown, so its consent dialog has a
            // visible owner.
            Shown += delegate { CheckToolsAtStartup(); };
            // Closing during component preparation is cancelled and turned into a cancel request;
            // once preparation unwinds, its finally block closes the form.
            FormClosing += (sender,e) =>
            {
                if (!componentBusy) return;
                e.Cancel = true;
                closeAfterComponentSetup = true;
                if (componentCancellation != null) componentCancellation.Cancel();
                statusLabel.Text = "正在取消组件准备…";
            };
            FormClosed += delegate { componentToolTip.Dispose(); };

            // Applies the default smart mode; this colours the mode buttons, sets the note, and
            // refreshes the grid, which also lays out the controls.
            SelectProcessingMode(ProcessingMode.Smart);
            LayoutControls();
        }

        /// <summary>
        /// Read-only, single-select grid with six text columns whose FillWeight values total 100;
        /// it starts hidden and is shown by RefreshJobGrid once jobs exist.
        /// </summary>
        private static DataGridView CreateJobGrid()
        {
            var grid = new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.FromArgb(218, 218, 218),
                BorderStyle = BorderStyle.None,
                GridColor = Color.FromArgb(200, 200, 200),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowDrop = true,
                Visible = false
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(205, 205, 205);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(70, 70, 70);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
            grid.EnableHeadersVisualStyles = false;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "文件", FillWeight = 30 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "透明", FillWeight = 10 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "原大小", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "输出格式", FillWeight = 18 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "状态", FillWeight = 15 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "结果", FillWeight = 15 });
            return grid;
        }

        private RoundedButton CreateOptionButton(string text)
        {
            return new RoundedButton
            {
                Radius = 14,
                BorderWidth = 2,
                BackColor = Color.FromArgb(214, 214, 214),
                ForeColor = Color.FromArgb(55, 55, 55),
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Regular, GraphicsUnit.Point),
                Text = text
            };
        }

        /// <summary>
        /// Fills a drop-down-only list and selects the first entry, so a new combo never has index
        /// -1.
        /// </summary>
        private static ComboBox CreateComboBox(IEnumerable<string> items)
        {
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Standard
            };
            combo.Items.AddRange(items.Cast<object>().ToArray());
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Positions every control in fixed pixels, with minimum sizes so a small window overlaps
        /// rather than collapses. With a 960×600 panel: contentW is 912, availableH is 600−70−165 =
        /// 365, and dropH is min(390, 365) = 365. Then optionsTop is 70+365+18 = 453, statusTop is
        /// 509, and the note ends at 509+50+34 = 593. The execute button sits at x = 776, which
        /// leaves the status label 776−592 = 184 pixels.
        /// </summary>
        private void LayoutControls()
        {
            int width = Math.Max(0, mainPanel.ClientSize.Width);
            int height = Math.Max(0, mainPanel.ClientSize.Height);
            const int pad = 24;
            const int titleH = 70;
            const int footer = 165;
            int contentW = Math.Max(480, width - pad * 2);
            int availableH = Math.Max(260, height - titleH - footer);
            int dropH = Math.Min(390, availableH);

            titleLabel.Location = new Point(34, 14);
            titleLabel.Size = new Size(Math.Max(260, width - 230), 42);
            proButton.Location = new Point(Math.Max(650, width - 34 - proButton.Width), 16);

            dropPanel.Location = new Point(Math.Max(pad, (width - contentW) / 2), titleH);
            dropPanel.Size = new Size(contentW, dropH);
            dropTitleLabel.Location = new Point(18, 13);
            dropTitleLabel.Size = new Size(Math.Max(160, contentW - 190), 30);
            addButton.Size = new Size(130, 36);
            addButton.Location = new Point(Math.Max(200, contentW - addButton.Width - 18), 10);
            hintLabel.Location = new Point(22, 52);
            hintLabel.Size = new Size(Math.Max(320, contentW - 44), Math.Max(150, dropH - 76));
            jobGrid.Location = new Point(18, 52);
            jobGrid.Size = new Size(Math.Max(320, contentW - 36), Math.Max(160, dropH - 70));

            // The option rows hang from the bottom of the drop panel, so a shorter drop panel
            // moves them up.
            int optionsTop = dropPanel.Bottom + 18;
            int statusTop = optionsTop + 56;
            smartButton.Location = new Point(34, optionsTop);
            smartButton.Size = new Size(132, 42);
            strictButton.Location = new Point(180, optionsTop);
            strictButton.Size = new Size(132, 42);

            executeButton.Size = new Size(150, 98);
            executeButton.Location = new Point(Math.Max(620, width - 34 - executeButton.Width), optionsTop);

            alphaCombo.Location = new Point(34, statusTop);
            alphaCombo.Size = new Size(220, 38);
            qualityCombo.Location = new Point(270, statusTop);
            qualityCombo.Size = new Size(160, 38);
            outputDirButton.Location = new Point(446, statusTop);
            outputDirButton.Size = new Size(120, 42);
            statusLabel.Location = new Point(580, statusTop);
            statusLabel.Size = new Size(Math.Max(70, executeButton.Left - 592), 42);
            noteLabel.Location = new Point(34, statusTop + 50);
            noteLabel.Size = new Size(Math.Max(400, executeButton.Left - 34), 34);
        }

        /// <summary>
        /// async void wrapper so the Shown event can start preparation without awaiting it;
        /// PrepareComponentAsync catches its own failures.
        /// </summary>
        private async void CheckToolsAtStartup()
        {
            await PrepareComponentAsync();
        }

        /// <summary>
        /// Returns true only when ffmpegPath has been set to a ready executable. It first searches
        /// the base and cache directories. If nothing fits, it asks whether to download (Yes), to
        /// pick an existing file (No), or to defer (Cancel). The finally block always restores the
        /// controls and labels, including after early returns.
        /// </summary>
        private async Task<bool> PrepareComponentAsync()
        {
            // Re-entry guard: a second call during preparation or a run returns false and leaves
            // all state alone.
            if (componentBusy || isRunning) return false;
            componentBusy = true;
            componentCancellation = new CancellationTokenSource();
            var token = componentCancellation.Token;
            string finalMessage = null;
            Action<RuntimeProgress> update = null;
            SetComponentControls(true);
            try
            {
                statusLabel.Text = "检查处理组件…";
                noteLabel.Text = "检查现有 FFmpeg；不需要 PowerPoint 或 WPS。";
                string rejection = null;
                // Searching runs off the UI thread; the callback keeps the last rejection reason
                // so the dialog can explain why a found copy was not accepted.
                string candidate = await Task.Run(() => RuntimeComponentService.FindCompatible(
                    ComponentBaseDirectory,
                    ComponentCacheDirectory,
                    token,
                    message => rejection = message));
                // Checked after each await because the user may have cancelled while the
                // background work ran.
                token.ThrowIfCancellationRequested();
                if (candidate == null)
                {
                    // Any answer other than Cancel or No, including a hook that returns another
                    // value, falls through to the download branch.
                    DialogResult consent = ComponentConsent == null
                        ? MessageBox.Show(this,
                            "图片压缩需要 FFmpeg 处理组件。首次下载约 74 MB，完成后可离线使用，不需要安装 Office/WPS。"
                            + "\r\n\r\n是：从软件配置的 OSS 地址下载并校验"
                            + "\r\n否：选择电脑上已有的 ffmpeg.exe"
                            + "\r\n取消：稍后准备，严格无损复制仍可使用"
                            + (String.IsNullOrWhiteSpace(rejection)
                                ? ""
                                : "\r\n\r\n现有组件未通过检查：" + rejection),
                            "准备图片处理组件",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Information)
                        : ComponentConsent();
                    if (consent == DialogResult.Cancel)
                    {
                        finalMessage = "尚未准备组件；点击执行可重试，或使用严格无损复制。";
                        return false;
                    }
                    if (consent == DialogResult.No)
                    {
                        string chosen = ComponentPicker == null ? PickComponent() : ComponentPicker();
                        if (String.IsNullOrWhiteSpace(chosen))
                        {
                            finalMessage = "已取消选择；点击执行可重试。";
                            return false;
                        }
                        // A chosen file that fails validation throws, and the general catch below
                        // reports it as a failed preparation.
                        await Task.Run(() => RuntimeComponentService.ValidateRuntime(chosen, token));
                        token.ThrowIfCancellationRequested();
                        candidate = Path.GetFullPath(chosen);
                        // Failing to save the choice does not fail preparation; the warning is
                        // kept because the success message below is used only when none is set.
                        try { RuntimeComponentService.SaveSelection(ComponentCacheDirectory, candidate); }
                        catch (IOException) { finalMessage = "组件本次可用；路径未能保存，下次可能需重新选择。"; }
                        catch (UnauthorizedAccessException) { finalMessage = "组件本次可用；缓存目录不可写，下次需重新选择。"; }
                    }
                    else
                    {
                        // Progress is forwarded to the labels while the download or install runs
                        // on the thread pool.
                        update = ReportComponentProgress;
                        candidate = ComponentInstaller != null
                            ? await Task.Run(() => ComponentInstaller(token, update))
                            : await Task.Run(() => RuntimeComponentService.Install(ComponentBaseDirectory, ComponentCacheDirectory, token, update));
                    }
                }
                ffmpegPath = candidate;
                finalMessage = finalMessage ?? "组件已就绪，可离线处理图片、MD 和 PPTX。";
                return true;
            }
            catch (OperationCanceledException)
            {
                finalMessage = "组件准备已取消；点击执行可重试。";
                return false;
            }
            catch (Exception ex)
            {
                ffmpegPath = null;
                finalMessage = "组件准备失败：" + ex.Message + " 点击执行可重试或选择已有组件。";
                return false;
            }
            finally
            {
                // Runs on every exit, so the busy flag and the token source are always released
                // before the next attempt.
                componentBusy = false;
                componentCancellation.Dispose();
                componentCancellation = null;
                // The form may already be disposed when preparation ends, so labels are touched
                // only while it is alive.
                if (!IsDisposed && !Disposing)
                {
                    SetComponentControls(false);
                    statusLabel.Text = String.IsNullOrWhiteSpace(ffmpegPath)
                        ? "组件未就绪 · 点击执行重试"
                        : OutputLocationText();
                    noteLabel.Text = finalMessage ?? SmartModeNote();
                    componentToolTip.SetToolTip(noteLabel, noteLabel.Text);
                    componentToolTip.SetToolTip(statusLabel, noteLabel.Text);
                    SetHint(String.IsNullOrWhiteSpace(ffmpegPath)
                        ? "处理组件未就绪。\r\n点击“执行”下载或选择 FFmpeg；严格无损复制仍可使用。"
                        : DefaultHintText(), true);
                    // Close raises FormClosing again, and componentBusy is now false, so the close
                    // goes through this time.
                    if (closeAfterComponentSetup) Close();
                }
            }
        }

        /// <summary>
        /// The filter lists only files named ffmpeg.exe; returns null when the dialog is dismissed.
        /// </summary>
        private string PickComponent()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择已有的 ffmpeg.exe";
                dialog.Filter = "FFmpeg 程序|ffmpeg.exe";
                dialog.CheckFileExists = true;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// While busy, every input is disabled except the execute button, which becomes the cancel
        /// control; the combos stay disabled in strict mode because they only affect smart mode.
        /// </summary>
        private void SetComponentControls(bool busy)
        {
            addButton.Enabled = smartButton.Enabled = strictButton.Enabled = outputDirButton.Enabled = !busy;
            alphaCombo.Enabled = qualityCombo.Enabled = !busy && processingMode == ProcessingMode.Smart;
            executeButton.Enabled = true;
            executeButton.Text = busy ? "取消准备" : (queueFinished ? "完成" : "执行");
        }

        /// <summary>
        /// Called from the installer's thread, so the label updates go through Ui.
        /// </summary>
        private void ReportComponentProgress(RuntimeProgress progress)
        {
            Ui(() =>
            {
                statusLabel.Text = progress.ToString();
                noteLabel.Text = "首次准备组件：" + progress + "；点击“取消准备”可取消。";
            });
        }

        /// <summary>
        /// Ignored during a run or preparation; the first filter lists every accepted image and
        /// document extension together.
        /// </summary>
        private void AddButtonClick(object sender, EventArgs e)
        {
            if (isRunning || componentBusy) return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Filter = "图片或文档|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.webp;*.avif;*.webm;*.md;*.pptx|"
                    + "PPTX 文档|*.pptx|Markdown 文档|*.md|图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.webp;*.avif;*.webm|"
                    + "所有文件|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Shows the copy cursor only for file drops while the window is idle, so other drag
        /// formats and busy states are refused.
        /// </summary>
        private void FilesDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = !isRunning && !componentBusy && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        /// <summary>
        /// Checks the same conditions again, because a drop can arrive after state changes that
        /// happened since DragEnter.
        /// </summary>
        private void FilesDragDrop(object sender, DragEventArgs e)
        {
            if (isRunning || componentBusy || e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            AddFiles(paths);
        }

        /// <summary>
        /// Admits one kind of input per queue. Adding to a finished queue first clears it.
        /// Directories are dropped, not expanded. Any legacy .ppt rejects the whole batch. A
        /// presentation or Markdown file must arrive alone into an empty queue. Example: dropping
        /// a.png with b.md gives rawPaths.Count 2, so the Markdown file is refused and nothing is
        /// added.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            if (isRunning || componentBusy) return;
            if (queueFinished) ClearJobs();
            var rawPaths = (paths ?? Enumerable.Empty<string>())
                .Where(path => !String.IsNullOrWhiteSpace(path) && !Directory.Exists(path))
                .ToList();
            if (rawPaths.Any(path => String.Equals(Path.GetExtension(path), ".ppt", StringComparison.OrdinalIgnoreCase)))
            {
                statusLabel.Text = "不支持旧 PPT，请使用 PPTX";
                noteLabel.Text = "本软件仅处理 PPTX，不依赖 PowerPoint/WPS；旧 PPT 不加入任务。";
                return;
            }
            var markdownPaths = rawPaths.Where(path => String.Equals(Path.GetExtension(path), ".md", StringComparison.OrdinalIgnoreCase)).ToList();
            var presentationPaths = rawPaths.Where(PresentationDocumentService.IsPresentation).ToList();
            if (presentationPaths.Count > 0)
            {
                // A presentation is accepted only as the sole path into an empty queue.
                if (rawPaths.Count != 1 || jobs.Count > 0)
                {
                    statusLabel.Text = "演示文稿需要单独处理，请先完成当前任务";
                    return;
                }
                presentationPath = presentationPaths[0];
                // The presentation job carries an empty format info, so the grid shows the
                // automatic-detection text in its alpha column instead of reading it.
                jobs.Add(new ImageJob { InputPath = presentationPath, Info = new ImageFormatInfo(),
                    InputBytes = SafeLength(presentationPath), Status = "待处理" });
                RefreshJobGrid();
                SetHint("", true);
                noteLabel.Text = SmartModeNote();
                statusLabel.Text = "已加入演示文稿；图片像素尺寸与幻灯片排版保持不变";
                return;
            }
            // While a presentation is queued, all further files are refused.
            if (presentationPath != null)
            {
                statusLabel.Text = "演示文稿需要单独处理，请先完成当前任务";
                return;
            }
            if (markdownPaths.Count > 0)
            {
                // Markdown needs an empty queue and no earlier plan, since its jobs are that
                // document's images.
                if (rawPaths.Count != 1 || jobs.Count > 0 || markdownPlan != null)
                {
                    statusLabel.Text = "Markdown 文档需要单独处理，请先清空当前任务";
                    return;
                }
                AddMarkdownDocument(markdownPaths[0]);
                return;
            }
            if (markdownPlan != null)
            {
                statusLabel.Text = "Markdown 文档需要单独处理，请先完成当前任务";
                return;
            }
            foreach (var path in rawPaths)
            {
                // Paths already queued are skipped, compared case-insensitively.
                if (jobs.Any(existingJob => String.Equals(existingJob.InputPath, path, StringComparison.OrdinalIgnoreCase))) continue;
                var info = ImageClassifier.Analyze(path);
                // Unsupported files still get a row so the user sees them; ProcessQueue skips them
                // and counts them.
                var job = new ImageJob { InputPath = path, Info = info, InputBytes = SafeLength(path), Status = info.IsSupported ? "待处理" : "不支持" };
                jobs.Add(job);
            }
            RefreshJobGrid();
            // When every dropped path was a directory and the queue is empty, the window stays in
            // its empty state.
            if (jobs.Count > 0)
            {
                SetHint("", true);
                statusLabel.Text = jobs.Count + " 个任务已加入";
            }
        }

        /// <summary>
        /// Scans the document, then adds one job per local image it references. Missing files and
        /// unsupported formats still get rows, marked missing or to be preserved. If Scan throws or
        /// finds no images, markdownPlan is reset, so later adds are not blocked by an empty
        /// document.
        /// </summary>
        private void AddMarkdownDocument(string path)
        {
            try
            {
                var plan = MarkdownDocumentService.Scan(path);
                markdownPlan = plan;
                foreach (var asset in plan.Assets)
                {
                    var info = ImageClassifier.Analyze(asset.InputPath);
                    jobs.Add(new ImageJob
                    {
                        InputPath = asset.InputPath,
                        DocumentRelativePath = asset.RelativePath,
                        Info = info,
                        InputBytes = SafeLength(asset.InputPath),
                        Status = !File.Exists(asset.InputPath) ? "缺失" : (info.IsSupported ? "待处理" : "将保留")
                    });
                }
                RefreshJobGrid();
                // AddFiles allows this call only on an empty queue, so jobs.Count here equals the
                // number of referenced images.
                if (jobs.Count == 0)
                {
                    markdownPlan = null;
                    SetHint("没有找到可处理的本地图片引用。\r\n远程、Base64 和文档目录外图片不会处理。", true);
                    statusLabel.Text = "Markdown 中没有可处理的本地图片";
                    return;
                }
                SetHint("", true);
                statusLabel.Text = "已读取 Markdown：本地图片 " + jobs.Count + " 张，跳过 " + plan.SkippedReferenceCount + " 条引用";
                noteLabel.Text = SmartModeNote();
            }
            catch (Exception ex)
            {
                markdownPlan = null;
                statusLabel.Text = "Markdown 读取失败";
                SetHint("无法读取 Markdown 文档：\r\n" + ex.Message, true);
            }
        }

        /// <summary>
        /// Clears and rebuilds every row from jobs, so it must run on the UI thread after any job
        /// change. The output column follows the current mode and options, so option changes re-run
        /// it.
        /// </summary>
        private void RefreshJobGrid()
        {
            jobGrid.Rows.Clear();
            foreach (var job in jobs)
            {
                string target = "—";
                // A presentation shows its own extension as a copy in strict mode, and PPTX
                // otherwise.
                if (presentationPath != null)
                    target = processingMode == ProcessingMode.StrictLossless
                        ? Path.GetExtension(presentationPath).TrimStart('.').ToUpperInvariant() + " · 副本"
                        : "PPTX";
                else if (job.Info.IsSupported)
                {
                    // The last argument says whether Markdown mode is active; the queues pass the
                    // same flag, so the preview matches the real output.
                    var extension = ImagePathService.GetOutputExtension(job.Info, processingMode, alphaPolicy, markdownPlan != null);
                    target = extension.TrimStart('.').ToUpperInvariant();
                    if (job.Info.HasAlpha && processingMode == ProcessingMode.Smart)
                        target += (alphaPolicy == AlphaOutputPolicy.PngSlightLoss ? " · 轻度有损" : " · 无损");
                }
                else if (markdownPlan != null && File.Exists(job.InputPath)) target = Path.GetExtension(job.InputPath).TrimStart('.').ToUpperInvariant() + " · 保留";
                string displayStatus = job.Status;
                int row = jobGrid.Rows.Add(
                    Path.GetFileName(job.InputPath),
                    presentationPath != null ? "自动检测" : (job.Info.IsSupported ? (job.Info.HasAlpha ? "是" : "否") : "—"),
                    FormatSize(job.InputBytes),
                    target,
                    displayStatus,
                    job.OutputBytes > 0 ? FormatSize(job.OutputBytes) : "—");
                DataGridViewRow gridRow = jobGrid.Rows[row];
                gridRow.Cells[0].ToolTipText = job.InputPath;
                // Engine or service messages become tooltips on the status cell, so long texts
                // need not fit the column.
                if (!String.IsNullOrWhiteSpace(job.ErrorMessage)) gridRow.Cells[4].ToolTipText = job.ErrorMessage;
                if (displayStatus == "已完成" || displayStatus == "已保留")
                    gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(40, 120, 70);
                else if (displayStatus == "失败" || displayStatus == "不支持" || displayStatus == "缺失")
                    gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(150, 50, 50);
            }
            jobGrid.Visible = jobs.Count > 0;
            hintLabel.Visible = jobs.Count == 0;
            LayoutControls();
        }

        /// <summary>
        /// Also called after each queue ends, to restore the combos' enabled state for the current
        /// mode and refresh the preview.
        /// </summary>
        private void SelectProcessingMode(ProcessingMode mode)
        {
            processingMode = mode;
            smartButton.BackColor = mode == ProcessingMode.Smart ? Color.FromArgb(55, 55, 55) : Color.FromArgb(214, 214, 214);
            smartButton.ForeColor = mode == ProcessingMode.Smart ? Color.White : Color.FromArgb(55, 55, 55);
            strictButton.BackColor = mode == ProcessingMode.StrictLossless ? Color.FromArgb(55, 55, 55) : Color.FromArgb(214, 214, 214);
            strictButton.ForeColor = mode == ProcessingMode.StrictLossless ? Color.White : Color.FromArgb(55, 55, 55);
            alphaCombo.Enabled = mode == ProcessingMode.Smart;
            qualityCombo.Enabled = mode == ProcessingMode.Smart;
            noteLabel.Text = SmartModeNote();
            RefreshJobGrid();
        }

        private void SelectAlphaPolicy()
        {
            alphaPolicy = alphaCombo.SelectedIndex == 1 ? AlphaOutputPolicy.PngSlightLoss : AlphaOutputPolicy.PngLossless;
            noteLabel.Text = SmartModeNote();
            RefreshJobGrid();
        }

        private void SelectQuality()
        {
            // Index 0 is high quality and 2 is small; 1, or no selection, falls back to Balanced.
            switch (qualityCombo.SelectedIndex)
            {
                case 0: quality = QualityChoice.High; break;
                case 2: quality = QualityChoice.Small; break;
                default: quality = QualityChoice.Balanced; break;
            }
            noteLabel.Text = SmartModeNote();
            RefreshJobGrid();
        }

        /// <summary>
        /// The dialog starts in the saved custom folder if it still exists, else in the Markdown
        /// root, else beside the first job. The choice applies to the next run.
        /// </summary>
        private void OutputDirButtonClick(object sender, EventArgs e)
        {
            if (isRunning) return;
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择压缩后图片或 Markdown 副本的保存目录";
                dialog.ShowNewFolderButton = true;
                if (!String.IsNullOrWhiteSpace(customOutputDirectory) && Directory.Exists(customOutputDirectory)) dialog.SelectedPath = customOutputDirectory;
                else if (markdownPlan != null) dialog.SelectedPath = markdownPlan.RootDirectory;
                else if (jobs.Count > 0) dialog.SelectedPath = Path.GetDirectoryName(jobs[0].InputPath);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    customOutputDirectory = dialog.SelectedPath;
                    statusLabel.Text = OutputLocationText();
                }
            }
        }

        /// <summary>
        /// One button drives several states, checked in order: during preparation it cancels;
        /// during a run it does nothing; after a run it clears; with no jobs in smart mode and no
        /// FFmpeg it starts preparation. Otherwise it makes sure FFmpeg is ready when needed,
        /// disables the inputs and starts the queue on the thread pool.
        /// </summary>
        private async void ExecuteButtonClick(object sender, EventArgs e)
        {
            if (componentBusy)
            {
                if (componentCancellation != null) componentCancellation.Cancel();
                statusLabel.Text = "正在取消组件准备…";
                return;
            }
            if (isRunning) return;
            if (queueFinished)
            {
                ClearJobs();
                return;
            }
            if (jobs.Count == 0)
            {
                if (processingMode == ProcessingMode.Smart && String.IsNullOrWhiteSpace(ffmpegPath)) await PrepareComponentAsync();
                else statusLabel.Text = "请先拖入图片、MD 或 PPTX";
                return;
            }
            // Markdown only needs FFmpeg when at least one asset is a supported PNG or JPEG; all
            // others are copied unchanged.
            bool markdownNeedsComponent = markdownPlan != null && jobs.Any(NeedsComponent);
            // Smart mode re-checks that the saved path still exists. Example: a Markdown queue
            // whose assets are all unsupported makes markdownNeedsComponent false, so the run
            // starts without FFmpeg.
            if (processingMode == ProcessingMode.Smart
                && (String.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
                && (markdownPlan == null || markdownNeedsComponent))
            {
                ffmpegPath = null;
                // Stops if preparation failed or was cancelled, or if the window is closing or
                // gone.
                if (!await PrepareComponentAsync() || closeAfterComponentSetup || IsDisposed) return;
            }

            // Inputs stay disabled until the final Ui callback of whichever queue runs.
            isRunning = true;
            executeButton.Enabled = false;
            addButton.Enabled = false;
            smartButton.Enabled = false;
            strictButton.Enabled = false;
            outputDirButton.Enabled = false;
            alphaCombo.Enabled = false;
            qualityCombo.Enabled = false;
            executeButton.Text = "处理中";

            await Task.Run(ProcessQueue);
        }

        /// <summary>
        /// Runs on the thread pool and dispatches to the presentation or Markdown queue when one is
        /// active. Otherwise it encodes each supported image in order, and a failure marks only
        /// that job, so later ones still run.
        /// </summary>
        private void ProcessQueue()
        {
            if (presentationPath != null) { ProcessPresentationQueue(); return; }
            if (markdownPlan != null) { ProcessMarkdownQueue(); return; }
            int failed = 0;
            int unsupported = 0;
            foreach (var job in jobs)
            {
                if (!job.Info.IsSupported) { unsupported++; continue; }
                try
                {
                    job.Status = "处理中";
                    // Ui posts the refresh with BeginInvoke and returns at once, so the grid can
                    // lag slightly behind the worker.
                    Ui(RefreshJobGrid);
                    string extension = ImagePathService.GetOutputExtension(job.Info, processingMode, alphaPolicy, false);
                    // A blank custom directory is passed through as is, so BuildOutputPath decides
                    // the location beside the source.
                    job.OutputPath = ImagePathService.BuildOutputPath(job.InputPath, customOutputDirectory, extension);
                    var result = ImageCompressionEngine.Execute(ffmpegPath, job.InputPath, job.OutputPath, job.Info, processingMode, quality, alphaPolicy, false);
                    job.OutputBytes = result.OutputBytes;
                    job.Status = "已完成";
                    // On success the engine's message is still stored, so the status cell tooltip
                    // can show its note.
                    job.ErrorMessage = result.Message;
                }
                catch (Exception ex)
                {
                    failed++;
                    job.Status = "失败";
                    job.ErrorMessage = ex.Message;
                }
                Ui(RefreshJobGrid);
            }
            // The final UI step clears isRunning, re-enables inputs, restores the mode-dependent
            // combos, and reports failed and unsupported counts.
            Ui(() =>
            {
                isRunning = false;
                executeButton.Enabled = true;
                addButton.Enabled = true;
                smartButton.Enabled = true;
                strictButton.Enabled = true;
                outputDirButton.Enabled = true;
                SelectProcessingMode(processingMode);
                queueFinished = true;
                executeButton.Text = "完成";
                statusLabel.Text = failed == 0 && unsupported == 0 ? "处理完成" : "完成：失败 " + failed + " 个，不支持 " + unsupported + " 个";
            });
        }

        /// <summary>
        /// The single job stands for the whole presentation; progress messages from the service are
        /// posted straight to the status label.
        /// </summary>
        private void ProcessPresentationQueue()
        {
            var job = jobs[0];
            PresentationDocumentResult result = null;
            try
            {
                job.Status = "处理中";
                Ui(RefreshJobGrid);
                result = PresentationDocumentService.Execute(presentationPath, customOutputDirectory, ffmpegPath,
                    processingMode, quality, alphaPolicy,
                    message => Ui(() => statusLabel.Text = message));
                job.OutputPath = result.OutputPath;
                job.OutputBytes = result.OutputBytes;
                // Warnings still count as success but get a different status, and they are listed
                // in the tooltip with the summary and output path.
                job.Status = result.Warnings.Count == 0 ? "已完成" : "完成 · 有提示";
                job.ErrorMessage = result.Summary + "\r\n" + String.Join("\r\n", result.Warnings.ToArray())
                    + "\r\n输出：" + result.OutputPath;
            }
            catch (Exception ex)
            {
                job.Status = "失败";
                job.ErrorMessage = ex.Message;
            }
            Ui(() =>
            {
                isRunning = false;
                executeButton.Enabled = addButton.Enabled = smartButton.Enabled = strictButton.Enabled = outputDirButton.Enabled = true;
                SelectProcessingMode(processingMode);
                queueFinished = true;
                executeButton.Text = "完成";
                // A null result means the service threw, so the summary is replaced by a failure
                // text.
                statusLabel.Text = result == null ? "演示文稿处理失败（查看任务提示）" : result.Summary;
            });
        }

        /// <summary>
        /// Hands the whole plan to the document service, which calls back once per asset with the
        /// target path; per-asset results are then copied back onto the jobs. A fatal exception
        /// marks only jobs still in progress as failed; missing ones stay missing.
        /// </summary>
        private void ProcessMarkdownQueue()
        {
            MarkdownDocumentResult documentResult = null;
            Exception fatalError = null;
            // Missing files are marked before the run, so the fatal-error path below leaves them
            // alone.
            foreach (var job in jobs) job.Status = File.Exists(job.InputPath) ? "处理中" : "缺失";
            Ui(RefreshJobGrid);
            try
            {
                // Case-insensitive lookup lets the callback find each asset's job by input path.
                var jobsByPath = jobs.ToDictionary(job => job.InputPath, StringComparer.OrdinalIgnoreCase);
                documentResult = MarkdownDocumentService.Execute(markdownPlan, customOutputDirectory, (asset, outputPath) =>
                {
                    var job = jobsByPath[asset.InputPath];
                    if (!job.Info.IsSupported)
                    {
                        // Unsupported formats are copied byte for byte; overwrite is false, so an
                        // existing file at outputPath makes the copy throw.
                        File.Copy(asset.InputPath, outputPath, false);
                        return new MarkdownAssetWriteResult { Encoded = false, Message = "当前格式不重新编码，已保留原图片。" };
                    }
                    var result = ImageCompressionEngine.Execute(ffmpegPath, asset.InputPath, outputPath, job.Info, processingMode, quality, alphaPolicy, true);
                    // The engine may keep the original instead of re-encoding, and Encoded reports
                    // which happened.
                    return new MarkdownAssetWriteResult { Encoded = !result.Copied, Message = result.Message };
                });
                var assetResults = documentResult.Assets.ToDictionary(asset => asset.InputPath, StringComparer.OrdinalIgnoreCase);
                foreach (var job in jobs)
                {
                    MarkdownAssetResult assetResult;
                    // Jobs with no matching result keep the status set before the run.
                    if (!assetResults.TryGetValue(job.InputPath, out assetResult)) continue;
                    job.OutputPath = assetResult.OutputPath;
                    job.OutputBytes = assetResult.OutputBytes;
                    job.ErrorMessage = assetResult.Message;
                    job.Status = assetResult.Missing ? "缺失" : (assetResult.Compressed ? "已完成" : "已保留");
                }
            }
            catch (Exception ex)
            {
                fatalError = ex;
                foreach (var job in jobs.Where(job => job.Status == "处理中"))
                {
                    job.Status = "失败";
                    job.ErrorMessage = ex.Message;
                }
            }
            Ui(() =>
            {
                isRunning = false;
                executeButton.Enabled = true;
                addButton.Enabled = true;
                smartButton.Enabled = true;
                strictButton.Enabled = true;
                outputDirButton.Enabled = true;
                SelectProcessingMode(processingMode);
                queueFinished = true;
                executeButton.Text = "完成";
                // The success text reports compressed, preserved and missing counts and the output
                // folder; the source document is never modified.
                if (fatalError != null) statusLabel.Text = "Markdown 处理失败：" + fatalError.Message;
                else statusLabel.Text = "Markdown 未修改；压缩 " + documentResult.CompressedCount + " 张，保留 " + documentResult.PreservedCount + " 张，缺失 " + documentResult.MissingCount + " 张；输出：" + documentResult.OutputDirectory;
                RefreshJobGrid();
            });
        }

        private void ProButtonClick(object sender, EventArgs e)
        {
            MessageBox.Show(this, "图片工具第一版先提供本地压缩功能，Pro 授权入口将在商业方案确定后接入。", "YBB图片压缩", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns to the empty state but keeps the chosen mode, options, output folder and FFmpeg
        /// path.
        /// </summary>
        private void ClearJobs()
        {
            jobs.Clear();
            markdownPlan = null;
            presentationPath = null;
            queueFinished = false;
            executeButton.Text = "执行";
            statusLabel.Text = OutputLocationText();
            hintLabel.Text = DefaultHintText();
            noteLabel.Text = SmartModeNote();
            RefreshJobGrid();
        }

        /// <summary>
        /// While jobs exist, the text is ignored and the grid is shown; otherwise the hint shows
        /// the text only when showEmptyState is true.
        /// </summary>
        private void SetHint(string text, bool showEmptyState)
        {
            if (jobs.Count > 0)
            {
                hintLabel.Visible = false;
                jobGrid.Visible = true;
                LayoutControls();
                return;
            }
            hintLabel.Text = text;
            hintLabel.Visible = showEmptyState;
            jobGrid.Visible = false;
            LayoutControls();
        }

        /// <summary>
        /// The note follows a fixed priority: presentation, then Markdown, then strict mode, then
        /// the alpha policy.
        /// </summary>
        private string SmartModeNote()
        {
            if (presentationPath != null)
            {
                if (processingMode != ProcessingMode.StrictLossless)
                    return "PPTX 图片原尺寸：无透明转 JPG，有透明保留 PNG；排版不变，不需要 Office/WPS。";
                return "严格无损：文档原样复制，不重新编码图片。";
            }
            if (markdownPlan != null)
            {
                if (processingMode != ProcessingMode.StrictLossless)
                    return "Markdown 原文和图片路径不变；PNG/JPG 同格式压缩，未变小或不支持的图片保留原文件。";
                return "Markdown 原文和图片路径不变；严格无损模式原样复制引用图片。";
            }
            if (processingMode == ProcessingMode.StrictLossless)
                return "严格无损模式：不重新编码为 JPG，只生成原文件副本。";
            if (alphaPolicy != AlphaOutputPolicy.PngSlightLoss)
                return "透明图片无损输出 PNG 并保留 alpha；无透明图片按质量档位输出 JPG。";
            return "透明图片轻度量化后输出 PNG 并保留 alpha；无透明图片按质量档位输出 JPG。";
        }

        /// <summary>
        /// For Markdown, the output is a folder named after the document plus "_compressed".
        /// Example: root notes and input guide.md give notes\guide_compressed.
        /// </summary>
        private string OutputLocationText()
        {
            if (markdownPlan != null)
            {
                string root = String.IsNullOrWhiteSpace(customOutputDirectory) ? markdownPlan.RootDirectory : customOutputDirectory;
                return "保存为：" + Path.Combine(root, Path.GetFileNameWithoutExtension(markdownPlan.InputPath) + "_compressed");
            }
            return String.IsNullOrWhiteSpace(customOutputDirectory)
                ? "保存到：源文件旁"
                : "保存到：" + customOutputDirectory;
        }

        private static string DefaultHintText()
        {
            return "拖入图片、MD 或 PPTX 文档，进行压缩。\r\n原文件不覆盖；图片保持原尺寸，文档生成压缩副本。";
        }

        /// <summary>
        /// Any failure, such as a missing or unreadable file, gives 0, so a bad path never stops
        /// files from being added.
        /// </summary>
        private static long SafeLength(string path)
        {
            try { return new FileInfo(path).Length; } catch { return 0; }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal in the current culture: 1023 gives 1023 B, 1536
        /// gives 1.5 KB, and 5242880 gives 5.0 MB.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Drops the action when the form is disposed, disposing, or has no handle yet; otherwise a
        /// worker thread posts it without waiting, and the UI thread runs it at once.
        /// </summary>
        private void Ui(Action action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(action); else action();
        }

        /// <summary>
        /// Only supported PNG and JPEG images go through FFmpeg in the Markdown flow, so only these
        /// make preparation necessary.
        /// </summary>
        private static bool NeedsComponent(ImageJob job)
        {
            return job.Info.IsSupported && (job.Info.Kind == ImageKind.Png || job.Info.Kind == ImageKind.Jpeg);
        }
    }
}
