/*
 * xUnit facts that drive the real form through FormHarness. They cover the startup layout, loading
 * a saved config, pre-checking year folders that already exist, install and its validation,
 * uninstall confirmation, the folder and dashboard launches, and the two file pickers. Each test
 * arranges files under Home before calling Ui, acts through controls or private fields, and then
 * asserts on dialog captions, log text and the files left on disk.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JalnoRen.Tests
{
    public class MainInstallerFormTests : FormHarness
    {
        [Fact]
        public void Start_ShowsHeaderAndTwoTabs_WithDashboardButtonOnScreen()
        {
            Ui(form =>
            {
                // The header is the only Panel placed directly on the form.
                Panel header = form.Controls.OfType<Panel>().Single();
                Button dashboard = Find<Button>(header, "Mở Dashboard ↗");
                Assert.True(header.Controls.OfType<PictureBox>().Single().Visible);
                Assert.True(Find<Label>(header, "PELNOVIO-XR  |  CONTOSO XR PLATFORM").Visible);
                Assert.True(dashboard.Visible);
                // Checks that the whole button lies inside the header, not just part of it.
                Assert.True(header.ClientRectangle.Contains(dashboard.Bounds), $"{dashboard.Bounds} outside {header.ClientRectangle}");
                Assert.Equal(2, form.Controls.OfType<TabControl>().Single().TabPages.Count);

                // Checks that the right-hand gap stays the same when the form is widened. For
                // example, if the header grows from 800 to 900 pixels wide, the button's Right
                // must move from 780 to 880, keeping the gap at 20.
                int gap = header.Width - dashboard.Right;
                form.Width += 100;
                Application.DoEvents();
                Assert.Equal(gap, header.Width - dashboard.Right);
            });
        }

        [Fact]
        public void Start_LoadsSavedServerAndKey()
        {
            // The config is written before Ui, so it is already on disk when the form starts.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "config.json"), "{ \"baseUrl\": \"http://saved.test\", \"apiKey\": \"saved-key\" }");
            Ui(form =>
            {
                Assert.Equal("http://saved.test", Field<TextBox>(form, "_txtServerUrl").Text);
                Assert.Equal("saved-key", Field<TextBox>(form, "_txtApiKey").Text);
                Assert.Contains("Đã nạp cấu hình PELNOVIO-XR có sẵn từ " + Path.Combine(ConfigDir, "config.json"), Field<TextBox>(form, "_txtLog").Text);
            });
        }

        [Fact]
        public void Start_ChecksRevitYearsWhoseAddinsFolderExists()
        {
            // Only the 2022 and 2026 folders exist, so 2023 must stay unchecked.
            Directory.CreateDirectory(AddinsDir("2022"));
            Directory.CreateDirectory(AddinsDir("2026"));
            Ui(form =>
            {
                // Dictionary of checkboxes keyed by year string.
                var checks = Field<System.Collections.Generic.Dictionary<string, CheckBox>>(form, "_revitChecks");
                Assert.True(checks["2022"].Checked);
                Assert.True(checks["2026"].Checked);
                Assert.False(checks["2023"].Checked);
                Assert.Contains("Phát hiện Autodesk Revit cài sẵn trên máy: 2022, 2026", Field<TextBox>(form, "_txtLog").Text);
            });
        }

        [Fact]
        public void Install_WritesConfigProgramShortcutAndCheckedYearsOnly()
        {
            Ui(form =>
            {
                // The trailing slash and the padding spaces in the key are deliberate; the asserts
                // below show the slash dropped and the key trimmed.
                Field<TextBox>(form, "_txtServerUrl").Text = "http://models.test/";
                Field<TextBox>(form, "_txtApiKey").Text = " key-123 ";
                var checks = Field<System.Collections.Generic.Dictionary<string, CheckBox>>(form, "_revitChecks");
                // Unchecks every year except 2023.
                foreach (var check in checks) check.Value.Checked = check.Key == "2023";
                // PerformClick returns only after the modal success dialog has been answered, so
                // Captions already holds that caption when the next line runs.
                Field<Button>(form, "_btnInstall").PerformClick();

                Assert.Equal(new[] { "PELNOVIO-XR — Cài đặt thành công" }, Captions);
                Assert.Contains("✓ Đã đồng bộ cấu hình PELNOVIO-XR vào thư mục Revit 2023", Field<TextBox>(form, "_txtLog").Text);
            });

            // File checks run after Ui, once the form is disposed; Home is kept until Dispose.
            string config = File.ReadAllText(Path.Combine(ConfigDir, "config.json"));
            Assert.Contains("\"baseUrl\": \"http://models.test\"", config);
            Assert.Contains("\"uploadEndpoint\": \"http://models.test/api/upload-model\"", config);
            Assert.Contains("\"apiKey\": \"key-123\"", config);
            // These spawn values match the spawn fields the upload tests expect the server to
            // receive.
            Assert.Contains("\"defaultSpawn\": { \"x\": 0, \"y\": 1.6, \"z\": 4.5 }", config);
            string copy = Path.Combine(ConfigDir, "PELNOVIO-XR-Desktop.exe");
            // The copy must match the assembly that contains the form byte for byte.
            Assert.Equal(File.ReadAllBytes(typeof(MainInstallerForm).Assembly.Location), File.ReadAllBytes(copy));
            Assert.Contains(copy, File.ReadAllText(Shortcut));
            // The checked year's folder receives exactly the same text as the main config.
            Assert.Equal(config, File.ReadAllText(Path.Combine(AddinsDir("2023"), "PELNOVIO-XR.config.json")));
            // An unchecked year gets no folder at all.
            Assert.False(Directory.Exists(AddinsDir("2024")));
        }

        [Fact]
        public void Install_WithEmptyKey_WarnsAndWritesNothing()
        {
            Ui(form =>
            {
                // A key made only of spaces counts as empty.
                Field<TextBox>(form, "_txtApiKey").Text = "  ";
                Field<Button>(form, "_btnInstall").PerformClick();
            });

            Assert.Equal(new[] { "Thiếu API Key" }, Captions);
            // Only the warning is shown: neither the config folder nor the shortcut is created.
            Assert.False(Directory.Exists(Path.Combine(Home, "config")));
            Assert.False(File.Exists(Shortcut));
        }

        [Fact]
        public void Uninstall_AnsweredNoKeepsFiles_AnsweredYesRemovesThem()
        {
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(AddinsDir("2024"));
            string[] files =
            {
                Path.Combine(ConfigDir, "config.json"),
                Path.Combine(AddinsDir("2024"), "PELNOVIO-XR.config.json"),
                Path.Combine(AddinsDir("2024"), "PELNOVIO-XR.addin"),
                Shortcut
            };
            foreach (string file in files) File.WriteAllText(file, "{}");

            Ui(form =>
            {
                // Answering No first must leave all four files in place.
                Answer = dialog => dialog.DialogResult = DialogResult.No;
                Field<Button>(form, "_btnUninstall").PerformClick();
                Assert.All(files, file => Assert.True(File.Exists(file), file));

                Answer = dialog => dialog.DialogResult = DialogResult.Yes;
                Field<Button>(form, "_btnUninstall").PerformClick();
                Assert.All(files, file => Assert.False(File.Exists(file), file));
            });
            // Two confirmations, one per click, followed by the message shown after the Yes
            // removal.
            Assert.Equal(new[] { "Xác nhận gỡ cài đặt", "Xác nhận gỡ cài đặt", "PELNOVIO-XR" }, Captions);
        }

        [Fact]
        public void OpenInstallFolder_CreatesItAndHandsItToTheExplorer()
        {
            Ui(form =>
            {
                // The folder does not exist beforehand; the assert after Ui shows the click
                // created it.
                Find<Button>(form, "Mở thư mục cài đặt").PerformClick();
                // The program is launched asynchronously, so this waits until the script has
                // written its full record.
                Assert.Equal(ConfigDir, WaitHanded("explorer.exe"));
            });
            Assert.True(Directory.Exists(ConfigDir));
        }

        [Fact]
        public void OpenDashboard_HandsDashboardAddressToTheBrowser()
        {
            Ui(form =>
            {
                Field<TextBox>(form, "_txtServerUrl").Text = "http://models.test/";
                Find<Button>(form, "Mở Dashboard ↗").PerformClick();
                // Trailing slash dropped, then "/dashboard.html#addin" appended.
                Assert.Equal("http://models.test/dashboard.html#addin", WaitHanded("xdg-open"));
            });
        }

        [Fact]
        public void ChooseGlb_FillsPath_AndNamesAnEmptyTitleAndSlugFromTheFile()
        {
            // The name mixes a space, an underscore and dots so the slug conversion is exercised.
            string glb = Path.Combine(Home, "Tower B_Level 3.final.glb");
            File.WriteAllText(glb, "glTF");
            Ui(form =>
            {
                // Index 1 is the upload tab.
                SelectTab(form, 1);
                Answer = ChooseFile(glb);
                Find<Button>(form, "Chọn .glb...").PerformClick();
                Assert.Equal(glb, Field<TextBox>(form, "_txtGlbPath").Text);
                // The first pick leaves the existing non-empty title unchanged.
                Assert.Equal("Mô hình Revit PELNOVIO-XR", Field<TextBox>(form, "_txtTitle").Text);

                Field<TextBox>(form, "_txtTitle").Text = "";
                Find<Button>(form, "Chọn .glb...").PerformClick();
                // After the title is emptied, a second pick fills it with the file name minus
                // ".glb". The slug becomes lowercase with the space, underscore and dot each
                // turned into a hyphen: "Tower B_Level 3.final" gives "tower-b-level-3-final".
                Assert.Equal("Tower B_Level 3.final", Field<TextBox>(form, "_txtTitle").Text);
                Assert.Equal("tower-b-level-3-final", Field<TextBox>(form, "_txtSlug").Text);
            });
        }

        [Fact]
        public void ChooseMind_FillsPath()
        {
            string mind = Path.Combine(Home, "plan.mind");
            File.WriteAllText(mind, "mind");
            Ui(form =>
            {
                SelectTab(form, 1);
                Answer = ChooseFile(mind);
                Find<Button>(form, "Chọn .mind...").PerformClick();
                Assert.Equal(mind, Field<TextBox>(form, "_txtMindPath").Text);
            });
        }
    }
}
