/*
 * A WinForms window with two tabs that writes a hand-built JSON config and pushes 3D model files
 * to a server. The install tab saves the server address and API key under roaming AppData and
 * copies the same text into each ticked year's Addins folder. It also copies the running
 * executable next to that config and drops a .cmd launcher on the desktop. The upload tab posts a
 * .glb, an optional .mind file and the viewer settings as multipart form data, then pulls a viewer
 * link out of the reply. Both tabs read the server address and key from the same two text boxes on
 * the install tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;

namespace JalnoRen
{
    /// <summary>
    /// Bộ cài đặt & Công cụ đẩy nhanh mô hình (Publish Revit Add-in) v2.4
    /// - Tab 1: Cài đặt PELNOVIO-XR Revit Add-in (2022 - 2026).
    /// - Tab 2: Tải file .glb/.mind lên PELNOVIO-XR Cloud qua POST /api/upload-model.
    /// </summary>
    public class MainInstallerForm : Form
    {
        private TextBox _txtServerUrl;
        private TextBox _txtApiKey;
        private TextBox _txtLog;
        private Button _btnInstall;
        private Button _btnUninstall;

        /// <summary>
        /// Recomputed on every access from roaming AppData. The folder holds config.json and the
        /// copied executable, and uninstall removes only the config from it.
        /// </summary>
        private string AppConfigDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PELNOVIO-XR", "RevitAddin");

        private string AppConfigPath => Path.Combine(AppConfigDir, "config.json");

        // Màu sắc thiết kế (Premium Dark Theme)
        private readonly Color BgDark = Color.FromArgb(10, 16, 30);
        private readonly Color BgCard = Color.FromArgb(17, 26, 46);
        private readonly Color BgInput = Color.FromArgb(8, 13, 25);
        private readonly Color BrandCyan = Color.FromArgb(6, 182, 212);
        private readonly Color BrandEmerald = Color.FromArgb(16, 185, 129);
        private readonly Color TextPrimary = Color.FromArgb(248, 250, 252);
        private readonly Color TextMuted = Color.FromArgb(148, 163, 184);

        /// <summary>
        /// These year strings drive checkbox creation, detection, install and uninstall, so adding
        /// a year here extends all four. They are also the keys of _revitChecks.
        /// </summary>
        private readonly string[] RevitYears = new string[] { "2022", "2023", "2024", "2025", "2026" };
        /// <summary>
        /// Filled once in BuildInstallTab. DetectInstalledRevit and OnInstallClick index it by
        /// every entry of RevitYears, so it must hold a box for each year before they run.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _revitChecks = new Dictionary<string, CheckBox>();

        // Tab 2 Controls
        private TextBox _txtGlbPath;
        private TextBox _txtMindPath;
        private TextBox _txtTitle;
        private TextBox _txtSlug;
        private TextBox _txtScale;
        private TextBox _txtSpawnX;
        private TextBox _txtSpawnY;
        private TextBox _txtSpawnZ;
        private Button _btnUpload;
        private TextBox _txtUploadResult;
        /// <summary>
        /// Stays null until a reply yields a viewerUrl. A later upload whose reply has no such
        /// field leaves the previous link in place.
        /// </summary>
        private string _lastViewerUrl;

        /// <summary>
        /// The order of the three calls matters. BuildUi must run first because the other two write
        /// into _txtServerUrl, _txtApiKey, _txtLog and the year checkboxes.
        /// </summary>
        public MainInstallerForm()
        {
            Text = "PELNOVIO-XR Revit Add-in Setup v2.4 — Contoso XR Platform";
            Size = new Size(760, 620);
            MinimumSize = new Size(720, 580);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BgDark;
            ForeColor = TextPrimary;
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);

            // The saved config is loaded after the UI is built, so saved values overwrite the
            // default address and key placed in the text boxes.
            BuildUi();
            LoadExistingConfig();
            // Detection can only tick boxes, never untick them, so the two default years stay
            // ticked even when nothing is found for them.
            DetectInstalledRevit();
        }

        private void BuildUi()
        {
            // 1. Header Banner (Dark Glass)
            Panel headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 86,
                BackColor = BgCard,
                Padding = new Padding(18, 12, 18, 10)
            };

            // Header text starts at x=22 with no logo and moves to x=108 once the 76-pixel-wide
            // logo at x=18 is placed.
            int headerTextX = 22;
            try
            {
                // A missing resource gives a null stream and skips the logo. A stream that cannot
                // be decoded as an image throws, and the empty catch below swallows it, so in both
                // cases the header shows text only.
                using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("valtezo_logo.jpg"))
                {
                    if (logoStream != null)
                    {
                        // The image reads from its stream for as long as it lives, so it gets a
                        // copy in memory that outlives this using block.
                        MemoryStream logoCopy = new MemoryStream();
                        logoStream.CopyTo(logoCopy);
                        logoCopy.Position = 0;
                        PictureBox logoBox = new PictureBox
                        {
                            Image = Image.FromStream(logoCopy),
                            SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = Color.White,
                            Location = new Point(18, 16),
                            Size = new Size(76, 52),
                            Padding = new Padding(4)
                        };
                        headerPanel.Controls.Add(logoBox);
                        headerTextX = 108;
                    }
                }
            }
            catch { }

            Label lblBrand = new Label
            {
                Text = "PELNOVIO-XR  |  CONTOSO XR PLATFORM",
                Font = new Font("Segoe UI", 14.5F, FontStyle.Bold),
                ForeColor = BrandCyan,
                AutoSize = true,
                Location = new Point(headerTextX, 15)
            };
            Label lblSub = new Label
            {
                Text = "Bộ cài đặt Revit Add-in (2022–2026) & Công cụ Publish mô hình WebAR / WebVR 1-Click",
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = TextMuted,
                AutoSize = true,
                Location = new Point(headerTextX + 2, 46)
            };
            Button btnDashboard = new Button
            {
                Text = "Mở Dashboard ↗",
                Size = new Size(138, 34),
                Location = new Point(580, 24),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = TextPrimary,
                Cursor = Cursors.Hand
            };
            btnDashboard.FlatAppearance.BorderColor = BrandCyan;
            btnDashboard.Click += (s, e) => OpenUrl($"{GetBaseUrl()}/dashboard.html#addin");

            // The header is docked to the form before the button is added, so that the button's
            // Top|Right anchor is taken against the header's real width.
            Controls.Add(headerPanel);
            headerPanel.Controls.Add(lblBrand);
            headerPanel.Controls.Add(lblSub);
            headerPanel.Controls.Add(btnDashboard);

            // 2. Tab Control
            TabControl tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Padding = new Point(16, 8)
            };

            TabPage tabInstall = new TabPage("1. Cài đặt PELNOVIO-XR Revit Add-in")
            {
                BackColor = BgDark,
                ForeColor = TextPrimary,
                Padding = new Padding(18)
            };

            // This title reaches the user only through the tab strip. Its handlers live in
            // BuildUploadTab and OnUploadClick.
            TabPage tabUpload = new TabPage("2. Đẩy nhanh .GLB lên PELNOVIO-XR Cloud")
            {
                BackColor = BgDark,
                ForeColor = TextPrimary,
                Padding = new Padding(18)
            };

            // Building each page before it is added to the TabControl keeps the page's controls at
            // their fixed pixel positions. None of them use docking.
            BuildInstallTab(tabInstall);
            BuildUploadTab(tabUpload);

            tabs.TabPages.Add(tabInstall);
            tabs.TabPages.Add(tabUpload);

            Controls.Add(tabs);
            // WinForms docks controls from the end of the collection backwards. Without this call
            // the Fill-docked tabs would be laid out first and take the whole client area under
            // the Top header; at the front, they are laid out last and fill only the space below
            // it.
            tabs.BringToFront();
        }

        private void BuildInstallTab(TabPage page)
        {
            // Controls are stacked by hand: y is advanced after each row by the row's height plus
            // a gap.
            int y = 14;

            Label lblApiUrl = new Label { Text = "Địa chỉ máy chủ PELNOVIO-XR (mặc định bản Cloud):", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted };
            page.Controls.Add(lblApiUrl);
            y += 22;
            // This default is shown until LoadExistingConfig replaces it with a saved baseUrl.
            _txtServerUrl = CreateTextBox("https://models.example", 16, y, 670);
            page.Controls.Add(_txtServerUrl);
            y += 38;

            Label lblApiKey = new Label { Text = "Personal API Key (lấy tại PELNOVIO-XR Dashboard → Kết nối Revit Add-in):", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted };
            page.Controls.Add(lblApiKey);
            y += 22;
            _txtApiKey = CreateTextBox("YOUR_API_KEY", 16, y, 670);
            page.Controls.Add(_txtApiKey);
            y += 42;

            GroupBox groupVersions = new GroupBox
            {
                Text = " Chọn phiên bản Autodesk Revit cần tích hợp Add-in ",
                ForeColor = BrandCyan,
                BackColor = BgCard,
                Location = new Point(16, y),
                Size = new Size(670, 82)
            };

            // Five boxes spaced 126 pixels apart land at x = 20, 146, 272, 398 and 524, inside the
            // 670-pixel group.
            int cbX = 20;
            foreach (var year in RevitYears)
            {
                CheckBox chkYear = new CheckBox
                {
                    Text = $"Revit {year}",
                    ForeColor = TextPrimary,
                    Location = new Point(cbX, 34),
                    AutoSize = true,
                    Checked = (year == "2024" || year == "2025") // Mặc định check năm phổ biến
                };
                // Assigning by key rather than Add means a repeated year in RevitYears would
                // replace the earlier box in the dictionary, while both boxes still appear on
                // screen.
                _revitChecks[year] = chkYear;
                groupVersions.Controls.Add(chkYear);
                cbX += 126;
            }
            page.Controls.Add(groupVersions);
            y += 98;

            _btnInstall = new Button
            {
                Text = "✓ Cài đặt PELNOVIO-XR Add-in ngay",
                Location = new Point(16, y),
                Size = new Size(260, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandCyan,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnInstall.FlatAppearance.BorderSize = 0;
            _btnInstall.Click += OnInstallClick;

            _btnUninstall = new Button
            {
                Text = "Gỡ cài đặt",
                Location = new Point(290, y),
                Size = new Size(135, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(69, 26, 36),
                ForeColor = Color.FromArgb(252, 165, 165),
                Cursor = Cursors.Hand
            };
            _btnUninstall.FlatAppearance.BorderColor = Color.FromArgb(239, 68, 68);
            _btnUninstall.Click += OnUninstallClick;

            Button btnOpenFolder = new Button
            {
                Text = "Mở thư mục cài đặt",
                Location = new Point(440, y),
                Size = new Size(170, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = TextPrimary,
                Cursor = Cursors.Hand
            };
            btnOpenFolder.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            btnOpenFolder.Click += (s, e) => {
                // The folder is created first so Explorer has something to open even before any
                // install has run.
                Directory.CreateDirectory(AppConfigDir);
                System.Diagnostics.Process.Start("explorer.exe", AppConfigDir);
            };

            page.Controls.Add(_btnInstall);
            page.Controls.Add(_btnUninstall);
            page.Controls.Add(btnOpenFolder);
            y += 56;

            Label lblLog = new Label { Text = "Nhật ký cài đặt:", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted };
            page.Controls.Add(lblLog);
            y += 22;

            _txtLog = new TextBox
            {
                Location = new Point(16, y),
                Size = new Size(670, 145),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = BgInput,
                ForeColor = Color.FromArgb(110, 231, 183),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9F)
            };
            page.Controls.Add(_txtLog);
        }

        private void BuildUploadTab(TabPage page)
        {
            int y = 14;

            // File GLB
            page.Controls.Add(new Label { Text = "Tệp mô hình 3D (.glb xuất từ Revit):", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted });
            y += 22;
            // The browse handler below refers to _txtTitle and _txtSlug, which are created further
            // down in this method. It runs only on a click, after they exist.
            _txtGlbPath = CreateTextBox("", 16, y, 560);
            Button btnBrowseGlb = CreateSmallBtn("Chọn .glb...", 586, y, 100);
            btnBrowseGlb.Click += (s, e) => {
                using (var dlg = new OpenFileDialog { Filter = "glTF Binary (*.glb)|*.glb" })
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _txtGlbPath.Text = dlg.FileName;
                        // Title and slug are filled only when the title box is blank. Because the
                        // title starts with a default text, this happens only after the user
                        // clears it.
                        if (string.IsNullOrWhiteSpace(_txtTitle.Text))
                        {
                            string baseName = Path.GetFileNameWithoutExtension(dlg.FileName);
                            _txtTitle.Text = baseName;
                            // Each run of characters outside a-z0-9 becomes one hyphen, and
                            // hyphens at either end are cut. For example "My Model_v2" gives
                            // "my-model-v2", and "Nhà A" gives "nh-a" because the accented letter
                            // and the space form one run.
                            _txtSlug.Text = System.Text.RegularExpressions.Regex.Replace(baseName.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
                        }
                    }
                }
            };
            page.Controls.Add(_txtGlbPath);
            page.Controls.Add(btnBrowseGlb);
            y += 38;

            // File MIND
            page.Controls.Add(new Label { Text = "Tệp bản vẽ 2D MindAR (.mind — tùy chọn):", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted });
            y += 22;
            _txtMindPath = CreateTextBox("", 16, y, 560);
            Button btnBrowseMind = CreateSmallBtn("Chọn .mind...", 586, y, 100);
            btnBrowseMind.Click += (s, e) => {
                using (var dlg = new OpenFileDialog { Filter = "MindAR Targets (*.mind)|*.mind" })
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        _txtMindPath.Text = dlg.FileName;
                    }
                }
            };
            page.Controls.Add(_txtMindPath);
            page.Controls.Add(btnBrowseMind);
            y += 38;

            // Title & Slug
            page.Controls.Add(new Label { Text = "Tên dự án BIM:", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted });
            page.Controls.Add(new Label { Text = "Mã định danh (slug):", Location = new Point(360, y), AutoSize = true, ForeColor = TextMuted });
            y += 22;
            _txtTitle = CreateTextBox("Mô hình Revit PELNOVIO-XR", 16, y, 330);
            // Neither box is checked for format before upload; whatever text they hold is sent as
            // is.
            _txtSlug = CreateTextBox("revit-model-pelnovio", 360, y, 326);
            page.Controls.Add(_txtTitle);
            page.Controls.Add(_txtSlug);
            y += 38;

            // Scale & Spawn
            page.Controls.Add(new Label { Text = "Tỷ lệ AR (scale):", Location = new Point(16, y), AutoSize = true, ForeColor = TextMuted });
            page.Controls.Add(new Label { Text = "VR spawn_x:", Location = new Point(185, y), AutoSize = true, ForeColor = TextMuted });
            page.Controls.Add(new Label { Text = "VR spawn_y (m):", Location = new Point(355, y), AutoSize = true, ForeColor = TextMuted });
            page.Controls.Add(new Label { Text = "VR spawn_z:", Location = new Point(525, y), AutoSize = true, ForeColor = TextMuted });
            y += 22;
            // These values are sent as raw strings, so a comma decimal such as "1,5" reaches the
            // server unconverted.
            _txtScale = CreateTextBox("1.0", 16, y, 155);
            _txtSpawnX = CreateTextBox("0", 185, y, 155);
            _txtSpawnY = CreateTextBox("1.6", 355, y, 155);
            _txtSpawnZ = CreateTextBox("4.5", 525, y, 161);
            page.Controls.Add(_txtScale);
            page.Controls.Add(_txtSpawnX);
            page.Controls.Add(_txtSpawnY);
            page.Controls.Add(_txtSpawnZ);
            y += 44;

            // Nút Upload
            _btnUpload = new Button
            {
                Text = "⬆ Đẩy mô hình lên PELNOVIO-XR Cloud ngay",
                Location = new Point(16, y),
                Size = new Size(310, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = BrandEmerald,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnUpload.FlatAppearance.BorderSize = 0;
            _btnUpload.Click += OnUploadClick;

            Button btnOpenViewer = new Button
            {
                Text = "Mở link Trình xem AR/VR ↗",
                Location = new Point(340, y),
                Size = new Size(210, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = TextPrimary,
                Cursor = Cursors.Hand
            };
            btnOpenViewer.FlatAppearance.BorderColor = BrandCyan;
            btnOpenViewer.Click += (s, e) => {
                // The link exists only after an upload whose reply contained viewerUrl. Until then
                // a message box is shown instead.
                if (!string.IsNullOrEmpty(_lastViewerUrl))
                {
                    OpenUrl(_lastViewerUrl);
                }
                else
                {
                    MessageBox.Show("Hãy tải mô hình lên trước để nhận đường dẫn xem 3D/AR/VR.", "PELNOVIO-XR");
                }
            };

            page.Controls.Add(_btnUpload);
            page.Controls.Add(btnOpenViewer);
            y += 54;

            _txtUploadResult = new TextBox
            {
                Location = new Point(16, y),
                Size = new Size(670, 125),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = BgInput,
                ForeColor = Color.FromArgb(103, 232, 249),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9F),
                Text = "Sẵn sàng gửi gói multipart/form-data tới POST /api/upload-model..."
            };
            page.Controls.Add(_txtUploadResult);
        }

        /// <summary>
        /// Each box is 28 pixels high, matching CreateSmallBtn, so a browse button lines up with
        /// the box beside it.
        /// </summary>
        private TextBox CreateTextBox(string initial, int x, int y, int width)
        {
            return new TextBox
            {
                Text = initial,
                Location = new Point(x, y),
                Size = new Size(width, 28),
                BackColor = BgInput,
                ForeColor = TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        private Button CreateSmallBtn(string text, int x, int y, int width)
        {
            var btn = new Button
            {
                Text = text,
                Location = new Point(x, y - 1),
                Size = new Size(width, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = TextPrimary,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = BrandCyan;
            return btn;
        }

        private string GetBaseUrl()
        {
            string url = (_txtServerUrl.Text ?? "https://models.example").Trim();
            return url.TrimEnd('/');
        }

        private void Log(string msg)
        {
            // AppendText adds at the end and scrolls the read-only log down. Each line gets the
            // local time in 24-hour form.
            _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        }

        private void DetectInstalledRevit()
        {
            List<string> found = new List<string>();
            string appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            foreach (var year in RevitYears)
            {
                // A year counts as present when either its program folder on drive C or its
                // roaming Addins folder exists. An install on another drive is found only through
                // the Addins folder.
                bool hasProgram = Directory.Exists($@"C:\Program Files\Autodesk\Revit {year}");
                bool hasAddinsDir = Directory.Exists(Path.Combine(appDataRoaming, "Autodesk", "Revit", "Addins", year));
                
                if (hasProgram || hasAddinsDir)
                {
                    // Only the boxes of detected years are touched; the others keep whatever state
                    // they had when built.
                    _revitChecks[year].Checked = true;
                    found.Add(year);
                }
            }

            if (found.Count > 0)
            {
                Log($"Phát hiện Autodesk Revit cài sẵn trên máy: {string.Join(", ", found)}");
            }
            else
            {
                Log("Chưa phát hiện sẵn Revit trên máy — bạn vẫn có thể chọn phiên bản để cài trước manifest hoặc dùng Tab 2 để đẩy trực tiếp file .glb.");
            }
        }

        private void LoadExistingConfig()
        {
            try
            {
                // With no saved config the method returns without logging, and the defaults stay
                // in the boxes.
                if (!File.Exists(AppConfigPath)) return;
                string json = File.ReadAllText(AppConfigPath, System.Text.Encoding.UTF8);
                // Only the two values are pulled out, by pattern rather than a JSON parser. Each
                // capture stops at the first double quote and is used exactly as it appears in the
                // file, without unescaping.
                var mUrl = System.Text.RegularExpressions.Regex.Match(json, "\"baseUrl\"\\s*:\\s*\"([^\"]+)\"");
                var mKey = System.Text.RegularExpressions.Regex.Match(json, "\"apiKey\"\\s*:\\s*\"([^\"]+)\"");
                if (mUrl.Success) _txtServerUrl.Text = mUrl.Groups[1].Value;
                if (mKey.Success) _txtApiKey.Text = mKey.Groups[1].Value;
                Log($"Đã nạp cấu hình PELNOVIO-XR có sẵn từ {AppConfigPath}");
            }
            catch { }
        }

        private void OnInstallClick(object sender, EventArgs e)
        {
            try
            {
                string baseUrl = GetBaseUrl();
                // Only the key is required here; the server address is taken as is, even when
                // empty.
                string apiKey = (_txtApiKey.Text ?? "").Trim();

                if (string.IsNullOrEmpty(apiKey))
                {
                    MessageBox.Show("Vui lòng dán Personal API Key từ PELNOVIO-XR Dashboard!", "Thiếu API Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 1. Ghi file cấu hình client PELNOVIO-XR
                Directory.CreateDirectory(AppConfigDir);
                // The config is assembled by string concatenation. Only the three user-derived
                // values pass through EscapeJson, and the upload endpoint is the base address plus
                // "/api/upload-model".
                string cfgJson = "{\n  \"product\": \"PELNOVIO-XR Revit Add-in\",\n  \"version\": \"2.4.0\",\n" +
                    $"  \"baseUrl\": \"{EscapeJson(baseUrl)}\",\n" +
                    $"  \"uploadEndpoint\": \"{EscapeJson(baseUrl + "/api/upload-model")}\",\n" +
                    $"  \"apiKey\": \"{EscapeJson(apiKey)}\",\n" +
                    "  \"defaultSpawn\": { \"x\": 0, \"y\": 1.6, \"z\": 4.5 }\n}";
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // "{".
                File.WriteAllText(AppConfigPath, cfgJson, new System.Text.UTF8Encoding(false));
                Log($"✓ Đã lưu tệp cấu hình: {AppConfigPath}");

                // Copy chính nó thành PELNOVIO-XR-Desktop.exe
                string targetDesktopExe = Path.Combine(AppConfigDir, "PELNOVIO-XR-Desktop.exe");
                string currentExe = Assembly.GetExecutingAssembly().Location;
                // When the program is already running from the target path, the copy is skipped,
                // since copying a running file onto itself cannot succeed. The case-insensitive
                // comparison matches how Windows treats paths.
                if (!string.Equals(currentExe, targetDesktopExe, StringComparison.OrdinalIgnoreCase))
                {
                    // The overwrite flag replaces an older copy. A failure here is caught by the
                    // outer handler after config.json has already been written, and the remaining
                    // steps do not run.
                    File.Copy(currentExe, targetDesktopExe, true);
                    Log($"✓ Đã cài đặt ứng dụng PELNOVIO-XR Desktop Companion: {targetDesktopExe}");
                }

                // tạo shortcut cmd trên Desktop
                try
                {
                    string cmdPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PELNOVIO-XR Uploader.cmd");
                    // The launcher uses start with an empty title argument so the quoted exe path
                    // is taken as the program, not as the window title.
                    File.WriteAllText(cmdPath, $"@echo off\r\nstart \"\" \"{targetDesktopExe}\"\r\n", System.Text.Encoding.ASCII);
                    Log("✓ Đã tạo lối tắt nhanh trên Desktop: PELNOVIO-XR Uploader.cmd");
                }
                catch { }

                // 2. Đồng bộ cấu hình cho các phiên bản Revit đã chọn
                string appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                int installedCount = 0;

                foreach (var year in RevitYears)
                {
                    // Only ticked years receive the config. With none ticked, installedCount stays
                    // 0 and the success message still appears.
                    if (_revitChecks[year].Checked)
                    {
                        string targetDir = Path.Combine(appDataRoaming, "Autodesk", "Revit", "Addins", year);
                        Directory.CreateDirectory(targetDir);

                        string configPath = Path.Combine(targetDir, "PELNOVIO-XR.config.json");
                        // Each year gets the same text as config.json, under a different file
                        // name.
                        File.WriteAllText(configPath, cfgJson, new System.Text.UTF8Encoding(false));
                        Log($"✓ Đã đồng bộ cấu hình PELNOVIO-XR vào thư mục Revit {year}: {targetDir}");
                        installedCount++;
                    }
                }

                MessageBox.Show(
                    $"Cài đặt PELNOVIO-XR Revit Add-in v2.4 thành công!\n\n" +
                    $"- Đã đồng bộ cấu hình cho {installedCount} phiên bản Revit.\n" +
                    $"- Máy chủ Cloud: {baseUrl}\n" +
                    $"- Bạn có thể chuyển sang Tab 2 để đẩy ngay tệp .GLB lên PELNOVIO-XR Cloud!",
                    "PELNOVIO-XR — Cài đặt thành công",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log($"✗ Lỗi cài đặt: {ex.Message}");
                MessageBox.Show("Lỗi khi cài đặt: " + ex.Message, "PELNOVIO-XR Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnUninstallClick(object sender, EventArgs e)
        {
            // Anything other than Yes, including closing the dialog, cancels the removal.
            if (MessageBox.Show("Gỡ bỏ cấu hình PELNOVIO-XR Add-in khỏi tất cả các phiên bản Revit?", "Xác nhận gỡ cài đặt", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            string appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Every year in RevitYears is cleaned, whatever its checkbox state. Files that are
            // absent are skipped without a log line.
            foreach (var year in RevitYears)
            {
                string targetDir = Path.Combine(appDataRoaming, "Autodesk", "Revit", "Addins", year);
                string configPath = Path.Combine(targetDir, "PELNOVIO-XR.config.json");
                string addinFile = Path.Combine(targetDir, "PELNOVIO-XR.addin");

                if (File.Exists(configPath)) { File.Delete(configPath); Log($"Đã gỡ: {configPath}"); }
                // The .addin file is removed if present, although the install handler in this
                // class never writes one.
                if (File.Exists(addinFile)) { File.Delete(addinFile); Log($"Đã gỡ: {addinFile}"); }
            }

            string cmdPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PELNOVIO-XR Uploader.cmd");
            // Only the shortcut and the config files are removed. The copied
            // PELNOVIO-XR-Desktop.exe and its folder stay in place.
            if (File.Exists(cmdPath)) File.Delete(cmdPath);

            // Gỡ luôn file config desktop nếu có
            if (File.Exists(AppConfigPath)) File.Delete(AppConfigPath);
            // The success log and message are shown once the loop and deletions finish, even when
            // no file existed to remove.
            Log("✓ Đã gỡ cài đặt PELNOVIO-XR Revit Add-in hoàn tất.");
            MessageBox.Show("Đã gỡ cài đặt PELNOVIO-XR Add-in thành công!", "PELNOVIO-XR");
        }

        /// <summary>
        /// This is an async void event handler, so the code after each await resumes on the UI
        /// thread and can set control properties directly.
        /// </summary>
        private async void OnUploadClick(object sender, EventArgs e)
        {
            string glbPath = (_txtGlbPath.Text ?? "").Trim();
            // A blank path fails this check too, so the message covers both an empty box and a
            // missing file.
            if (!File.Exists(glbPath))
            {
                MessageBox.Show("Vui lòng chọn tệp .glb hợp lệ trước khi tải lên!", "PELNOVIO-XR");
                return;
            }

            string uploadUrl = GetBaseUrl() + "/api/upload-model";
            // Unlike install, upload does not require a key; an empty key is still sent as a
            // Bearer header.
            string apiKey = (_txtApiKey.Text ?? "").Trim();

            // The button stays disabled until the finally block, so a second click cannot start a
            // parallel upload.
            _btnUpload.Enabled = false;
            _btnUpload.Text = "Đang tải mô hình lên PELNOVIO-XR...";
            _txtUploadResult.Text = "Đang gửi tệp tới " + uploadUrl + "...";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // The default timeout is raised to five minutes. A request that runs longer is
                    // cancelled and ends in the catch below with its message.
                    httpClient.Timeout = TimeSpan.FromMinutes(5);
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                    using (var formData = new MultipartFormDataContent())
                    {
                        // The whole .glb is read into memory before sending, so a large model
                        // costs that much RAM for the duration of the request.
                        var glbContent = new ByteArrayContent(File.ReadAllBytes(glbPath));
                        glbContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("model/gltf-binary");
                        formData.Add(glbContent, "file", Path.GetFileName(glbPath));

                        string mindPath = (_txtMindPath.Text ?? "").Trim();
                        // A .mind path that does not exist is skipped without any message, and
                        // only the .glb is sent.
                        if (!string.IsNullOrEmpty(mindPath) && File.Exists(mindPath))
                        {
                            var mindContent = new ByteArrayContent(File.ReadAllBytes(mindPath));
                            mindContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                            formData.Add(mindContent, "mindFile", Path.GetFileName(mindPath));
                        }

                        formData.Add(new StringContent(_txtTitle.Text ?? "BIM Model"), "title");
                        formData.Add(new StringContent(_txtSlug.Text ?? ""), "slug");
                        formData.Add(new StringContent(_txtScale.Text ?? "1"), "scale");
                        // Rotation has no input field and is always sent as "0".
                        formData.Add(new StringContent("0"), "rotation");
                        formData.Add(new StringContent(_txtSpawnX.Text ?? "0"), "spawn_x");
                        formData.Add(new StringContent(_txtSpawnY.Text ?? "1.6"), "spawn_y");
                        formData.Add(new StringContent(_txtSpawnZ.Text ?? "4.5"), "spawn_z");

                        HttpResponseMessage response = await httpClient.PostAsync(uploadUrl, formData);
                        string resBody = await response.Content.ReadAsStringAsync();

                        // The status and body are shown for every reply, including error statuses,
                        // since PostAsync does not throw on them.
                        _txtUploadResult.Text = "HTTP " + (int)response.StatusCode + "\r\n" + resBody;

                        // The link is found by pattern, not by JSON parsing. No match, for example
                        // on an error reply, leaves _lastViewerUrl unchanged and shows no popup.
                        var mViewer = System.Text.RegularExpressions.Regex.Match(resBody, "\"viewerUrl\"\\s*:\\s*\"([^\"]+)\"");
                        if (mViewer.Success)
                        {
                            _lastViewerUrl = mViewer.Groups[1].Value.Replace("\\/", "/");
                            MessageBox.Show("Đẩy mô hình lên PELNOVIO-XR thành công!\n\nLink xem 3D/AR:\n" + _lastViewerUrl, 
                                "PELNOVIO-XR Publish OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and unreadable files all land here. The previous
                // viewer link is kept.
                _txtUploadResult.Text = "Lỗi kết nối API: " + ex.Message;
            }
            finally
            {
                // This runs on success and on failure alike, restoring the button's original
                // label.
                _btnUpload.Enabled = true;
                _btnUpload.Text = "⬆ Đẩy mô hình lên PELNOVIO-XR Cloud ngay";
            }
        }

        private static string EscapeJson(string s)
        {
            // Backslashes are doubled before quotes are escaped. Otherwise the backslash added for
            // a quote would itself be doubled; with this order a"b\c becomes a\"b\\c.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static void OpenUrl(string url)
        {
            try
            {
                Uri uri;
                // Only absolute http or https addresses are opened. A server box holding just
                // "models.example" fails this check, so the click does nothing.
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return;
                // UseShellExecute hands the address to the default browser rather than trying to
                // run it as a program.
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(url);
                psi.UseShellExecute = true;
                // Mono on Linux does not hand an address to the desktop's opener itself, so
                // xdg-open is called by name there.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    psi = new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + url + "\"");
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }
    }
}
