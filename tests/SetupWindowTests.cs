/*
 * Checks the setup window's buttons end to end: each test creates a fresh data folder, opens the
 * window, clicks buttons by their captions, and checks files, clipboard, status text, and the logs
 * written by stub programs. The constructor sets process-wide environment variables, so every
 * window and child process started during a test uses the temporary folder and the stubs.
 * WithWindow runs the steps on a separate STA thread and rethrows any failure on the test thread.
 * Helpers that start Chrome or Explorer are checked afterwards by reading the stub logs, since
 * those processes write their logs asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElteBex.Tests
{
    // Drives the real SetupWindow under a display (Xvfb in .ci/run) with LocalApplicationData in a temporary folder and stubs/ on PATH.
    public class SetupWindowTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "elte-bex-data-" + Guid.NewGuid().ToString("N"));
        private readonly string stubs;
        private readonly string folder;
        private readonly List<string> boxes = new List<string>();

        public SetupWindowTests()
        {
            // Walks up from the test assembly's folder until it finds one containing stubs; if
            // there is none, the root's parent is null and Path.Combine throws.
            string directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            while (!Directory.Exists(Path.Combine(directory, "stubs"))) directory = Path.GetDirectoryName(directory);
            stubs = Path.Combine(directory, "stubs");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Putting stubs first means its programs are found before any real programs with the
            // same names.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The Chrome and Explorer stubs write their arguments to these files, which tests read
            // once the window has closed.
            Environment.SetEnvironmentVariable("CHROME_STANDIN_LOG", Path.Combine(data, "chrome.log"));
            Environment.SetEnvironmentVariable("EXPLORER_STANDIN_LOG", Path.Combine(data, "explorer.log"));
            // This is the target folder the window is expected to show and fill.
            folder = Path.Combine(data, "Programs", "Gartevia", "extension");
        }

        public void Dispose()
        {
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        // Opens the window on its own STA thread, runs the steps, then closes it; message boxes are closed and their titles kept in boxes.
        private void WithWindow(Action<SetupWindow> steps)
        {
            Exception failure = null;
            // WinForms controls and the clipboard require an STA thread.
            var thread = new Thread(() =>
            {
                try
                {
                    using (var window = new SetupWindow())
                    {
                        window.Show();
                        var timer = new System.Windows.Forms.Timer { Interval = 200 };
                        // The timer ticks inside any message loop that is running, including a
                        // modal box's own loop, so a box is closed and a blocking call can return;
                        // the titles recorded here are checked afterwards.
                        timer.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != window).ToList()) { boxes.Add(box.Text); box.Close(); } };
                        timer.Start();
                        Application.DoEvents();
                        steps(window);
                        window.Close();
                    }
                }
                catch (Exception error) { failure = error; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // An assertion that fails inside the steps is rethrown here so xUnit reports it for
            // the test.
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Depth-first search by Text that returns the first match or null, so Click on a missing
        /// caption throws a NullReferenceException.
        /// </summary>
        private static Control Find(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                if (control.Text == text) return control;
                Control inner = Find(control, text);
                if (inner != null) return inner;
            }
            return null;
        }

        private static void Click(SetupWindow window, string text)
        {
            ((Button)Find(window, text)).PerformClick();
            // Messages queued by the click are processed before the next step checks anything.
            Application.DoEvents();
        }

        private static string Status(SetupWindow window)
        {
            // The status label is found only by its Top position of 460, so a layout change makes
            // Single throw.
            return window.Controls.OfType<Label>().Single(label => label.Top == 460).Text;
        }

        private static string WaitForFile(string path)
        {
            // Polls for up to 100 × 50 ms = 5 s, then waits another 100 ms so the stub can finish
            // writing; if the file never appears, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
            Thread.Sleep(100);
            return File.ReadAllText(path);
        }

        [Fact]
        public void OpensWithTitleAndTarget()
        {
            WithWindow(window =>
            {
                Assert.Equal("ElteBex · 0.5.0", window.Text);
                Assert.NotNull(Find(window, folder));
            });
        }

        [Fact]
        public void PrepareInstallsAndShowsNextSteps()
        {
            WithWindow(window =>
            {
                Click(window, "Prepare extension files");
                Assert.True(File.Exists(Path.Combine(folder, "manifest.json")));
                Assert.False(Find(window, "Prepare extension files").Visible);
                Assert.True(Find(window, "Open Chrome extensions").Visible && Find(window, "Copy folder path").Visible && Find(window, "Open the extension folder").Visible);
                Assert.StartsWith("Files are ready.", Status(window));
            });
        }

        [Fact]
        public void OpenChromeStartsChromeWithExtensionsPage()
        {
            // Puts the Chrome stub under the temporary data folder at Google/Chrome/Application,
            // where the window has to find it for the log check to pass.
            string chrome = Path.Combine(data, "Google", "Chrome", "Application", "chrome.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.Copy(Path.Combine(stubs, "chrome.exe"), chrome);
            WithWindow(window =>
            {
                Click(window, "Prepare extension files");
                Click(window, "Open Chrome extensions");
            });
            Assert.Equal("chrome://extensions", WaitForFile(Path.Combine(data, "chrome.log")).Trim());
        }

        [Fact]
        public void OpenChromeWithoutChromeShowsHowToOpenIt()
        {
            WithWindow(window =>
            {
                Click(window, "Prepare extension files");
                // Preparing must not show any box; only the Chrome click below should, since no
                // Chrome stub is copied in this test.
                Assert.Empty(boxes);
                Click(window, "Open Chrome extensions");
            });
            Assert.Equal(new[] { "Gartevia" }, boxes);
            Assert.False(File.Exists(Path.Combine(data, "chrome.log")));
        }

        [Fact]
        public void CopyFolderPathPutsItOnTheClipboard()
        {
            WithWindow(window =>
            {
                Click(window, "Prepare extension files");
                Click(window, "Copy folder path");
                Assert.Equal(folder, Clipboard.GetText());
                Assert.StartsWith("Folder path copied.", Status(window));
            });
        }

        [Fact]
        public void OpenFolderStartsExplorerOnIt()
        {
            WithWindow(window =>
            {
                Click(window, "Prepare extension files");
                Click(window, "Open the extension folder");
            });
            // The Explorer stub's log must hold the folder path and then manifest.json, each
            // followed by a newline, so Explorer is opened on the prepared folder.
            Assert.Equal(folder + "\nmanifest.json\n", WaitForFile(Path.Combine(data, "explorer.log")));
        }
    }
}
