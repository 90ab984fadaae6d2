/*
 * Test base that runs the real installer form on one long-lived STA thread. It points
 * XDG_CONFIG_HOME and XDG_DESKTOP_DIR into a fresh temporary folder for each test, and puts a
 * folder of small shell scripts first on PATH; each script records the argument it is given. Ui
 * queues a test body onto that thread and shows the form, while a 100 ms timer answers each newly
 * visible dialog with the current Answer and logs its caption. Parallel test runs are switched off
 * because the environment variables, PATH and the record files belong to the whole process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using JalnoRen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoRen.Tests
{
    /// <summary>
    /// Drives the real MainInstallerForm as a user does, with the user's folders in a fresh
    /// temporary folder and recording stand-ins for the file explorer and the web browser on PATH.
    /// </summary>
    public abstract class FormHarness : IDisposable
    {
        // One folder for the whole run: Mono remembers where it found xdg-open the first time.
        private static readonly string RecorderBin = MakeRecorders();

        /// <summary>
        /// Unique per test instance, because xUnit builds a new instance for each test; Dispose
        /// deletes it recursively.
        /// </summary>
        protected readonly string Home = Path.Combine(Path.GetTempPath(), "jalnoren-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the caption of each dialog in the order it was first seen, so tests can assert on
        /// the exact sequence of dialogs.
        /// </summary>
        protected readonly List<string> Captions = new List<string>();
        /// <summary>
        /// Defaults to OK. Tests may reassign it partway through a body, and the next timer tick
        /// uses the new value because the tick reads the field each time.
        /// </summary>
        protected Action<Form> Answer = dialog => dialog.DialogResult = DialogResult.OK;

        protected FormHarness()
        {
            // Set again for every test, so the config and add-in paths below resolve under this
            // test's Home and not under the previous one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Home, "Desktop"));
            // Only Desktop is created here; the config folder is left missing so a test can check
            // that nothing created it.
            Directory.CreateDirectory(Path.Combine(Home, "Desktop"));
            // RecorderBin is shared by the whole run, so records left by the previous test are
            // cleared; otherwise Handed would return a stale argument.
            foreach (string record in Directory.GetFiles(RecorderBin, "*.args")) File.Delete(record);
        }

        public void Dispose()
        {
            Directory.Delete(Home, true);
        }

        protected string ConfigDir => Path.Combine(Home, "config", "PELNOVIO-XR", "RevitAddin");
        protected string AddinsDir(string year) => Path.Combine(Home, "config", "Autodesk", "Revit", "Addins", year);
        protected string Shortcut => Path.Combine(Home, "Desktop", "PELNOVIO-XR Uploader.cmd");

        /// <summary>Makes the form on the one UI thread of the run, shows it, and runs the test on
        /// it, answering each dialog that opens with Answer. One thread, as in the program: Mono
        /// posts async continuations to the thread that first made a control.</summary>
        protected void Ui(Action<MainInstallerForm> body)
        {
            // Captured on the UI thread and rethrown on the test thread by the last line, keeping
            // the original stack trace.
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                // Queues the work onto the single UI thread, while the test thread blocks on done
                // until it finishes.
                UiThread.Add(() =>
                {
                    try
                    {
                        using (var form = new MainInstallerForm())
                        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                        {
                            // A dialog stays open across several ticks, so this set makes sure
                            // each one is answered and recorded only once.
                            var answered = new HashSet<Form>();
                            timer.Tick += (s, e) =>
                            {
                                // Takes a snapshot with ToList because answering a dialog can
                                // close it and change OpenForms during the loop.
                                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
                                {
                                    if (dialog == form || !dialog.Visible || !answered.Add(dialog)) continue;
                                    Captions.Add(dialog.Text);
                                    Answer(dialog);
                                }
                            };
                            timer.Start();
                            // Show followed by DoEvents lets the form finish showing and laying
                            // out before the body inspects its controls.
                            form.Show();
                            Application.DoEvents();
                            // When the body opens a modal dialog, that dialog runs its own message
                            // loop, and the timer keeps ticking inside it; this is how modal
                            // dialogs get answered.
                            body(form);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        // Runs in finally so the test thread is released even if the body throws.
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
        }

        /// <summary>
        /// Static, so every test in the run shares one UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // The thread consumes queued actions one at a time and never ends. It is a background
            // thread so it does not keep the test process alive.
            var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // Windows Forms controls and common dialogs require a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        protected static T Field<T>(MainInstallerForm form, string name)
        {
            // Only private instance fields are searched, so a misspelled name makes GetField
            // return null and the call throws.
            return (T)typeof(MainInstallerForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        protected static T Find<T>(Control root, string text) where T : Control
        {
            // Removes & mnemonic markers before comparing, so "&Open" matches "Open". First throws
            // if no control matches.
            return All(root).OfType<T>().First(c => c.Text.Replace("&", "") == text);
        }

        private static IEnumerable<Control> All(Control root)
        {
            // Walks the tree depth-first, listing each parent before its children.
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        protected static void SelectTab(MainInstallerForm form, int index)
        {
            // The form must hold exactly one TabControl. DoEvents lets the newly selected page lay
            // out its controls.
            form.Controls.OfType<TabControl>().Single().SelectedIndex = index;
            Application.DoEvents();
        }

        /// <summary>Answers an open file dialog by typing the path into "File name" and clicking Open.</summary>
        protected static Action<Form> ChooseFile(string path)
        {
            return dialog =>
            {
                // The first drop-down-style combo box in the dialog is taken to be its file-name
                // field.
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Find<Button>(dialog, "Open").PerformClick();
            };
        }

        /// <summary>Runs the UI until done holds, for at most 60 seconds.</summary>
        protected static void PumpUntil(Func<bool> done)
        {
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                // Fails the test after 60 seconds; between checks it pumps messages and sleeps 20
                // ms.
                Assert.True(DateTime.Now < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>What the recording stand-in for "explorer.exe" or "xdg-open" was handed, or null.</summary>
        protected static string Handed(string program)
        {
            // Each script writes to its own path plus ".args", for example <bin>/xdg-open.args.
            string record = Path.Combine(RecorderBin, program + ".args");
            return File.Exists(record) ? File.ReadAllText(record) : null;
        }

        protected static string WaitHanded(string program)
        {
            // The printf call writes the newline last, so waiting for it avoids reading a record
            // that is only half written.
            PumpUntil(() => Handed(program) != null && Handed(program).EndsWith("\n"));
            return Handed(program).TrimEnd('\n');
        }

        private static string MakeRecorders()
        {
            string bin = Path.Combine(Path.GetTempPath(), "jalnoren-bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            foreach (string program in new[] { "explorer.exe", "xdg-open" })
            {
                string script = Path.Combine(bin, program);
                // The script writes its first argument plus a newline, overwriting any earlier
                // record.
                File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$1\" > \"$0.args\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            }
            // Prepended, so these scripts are found before any real program with the same name.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return bin;
        }
    }
}
