/*
 * Unpacks a Chrome extension from a zip embedded in the executable into a per-user folder, either
 * from a small setup window or from command-line modes that print JSON. Each route that reads the
 * payload first calls ReadVerifiedPayload, which checks the resource's SHA-256 against a fixed
 * value, and then ValidateArchive, which rejects bad entry names, sizes, overlapping paths and a
 * manifest whose name, version or manifest_version do not match. InstallPayload then confirms that
 * every output path stays under the target and crosses no reparse point. It writes each file
 * through a temporary file before moving it into place. SetupWindow calls InstallPayload with the
 * folder from InstallationTarget and, on success, swaps its install button for follow-up actions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElteBex
{
    internal static class Program
    {
        /// <summary>
        /// Must equal the manifest's "version" string exactly, or ValidateArchive throws; it is
        /// also shown in the window and in the JSON output.
        /// </summary>
        internal const string Version = "0.5.0";
        /// <summary>
        /// Lowercase hex without separators, compared ordinally with the computed hash, so an
        /// uppercase value here would never match.
        /// </summary>
        internal const string ExpectedSha256 = "a025341f11029dec532e4af55d7f1042cb2991e47f00ed9c2371256dd77533a2";
        internal const string ResourceName = "gartevia.extension.zip";
        /// <summary>
        /// 31457280 is 30 * 1024 * 1024, the cap on the sum of all declared uncompressed entry
        /// lengths.
        /// </summary>
        internal const long MaximumExpandedBytes = 31457280;

        /// <summary>
        /// WinForms and the Clipboard call in SetupWindow need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 0)
                {
                    // With any argument, output is rewrapped as UTF-8 without a byte order mark
                    // and with auto-flush, so each JSON line is written immediately and without a
                    // BOM prefix.
                    Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                    Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
                }
                // Checks the hash and the archive without writing anything; "files" counts only
                // non-directory entries.
                if (args.Length == 1 && args[0] == "--verify-only")
                {
                    byte[] payload = ReadVerifiedPayload();
                    using (var payloadStream = new MemoryStream(payload))
                    using (var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
                    {
                        var entries = ValidateArchive(archive);
                        Console.WriteLine("{\"name\":\"Gartevia\",\"version\":\"" + Version + "\",\"files\":" + entries.Count + ",\"sha256\":\"" + ExpectedSha256 + "\"}");
                    }
                    return 0;
                }
                // Writes into a folder that ValidateTestTarget limits to a prefixed folder
                // directly under the temp directory.
                if (args.Length == 2 && args[0] == "--extract-test")
                {
                    string target = ValidateTestTarget(args[1]);
                    InstallPayload(target);
                    Console.WriteLine("{\"ok\":true,\"version\":\"" + Version + "\"}");
                    return 0;
                }
                if (args.Length == 1 && args[0] == "--self-test")
                {
                    RunSelfTests();
                    // The literal 12 matches RunSelfTests: ten rejected names, one accepted name
                    // and one rejected target.
                    Console.WriteLine("{\"ok\":true,\"tests\":12}");
                    return 0;
                }
                // Known options with the wrong argument count also land here and exit with code 2.
                if (args.Length != 0) throw new InvalidOperationException("Unknown command-line option.");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupWindow());
                return 0;
            }
            catch (Exception ex)
            {
                // Command-line runs report to stderr, window runs to a message box; both return 2.
                if (args.Length != 0)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message, "Gartevia — setup incomplete", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 2;
            }
        }

        /// <summary>
        /// Reads the whole resource into memory and hashes it before any zip parsing, so later
        /// steps only see bytes matching ExpectedSha256; throws InvalidDataException when the
        /// resource is absent or the hash differs.
        /// </summary>
        private static byte[] ReadVerifiedPayload()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream == null) throw new InvalidDataException("The embedded extension files are missing.");
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    byte[] data = memory.ToArray();
                    string hash;
                    // BitConverter yields "AB-CD-…" in uppercase; removing dashes and lowering
                    // gives the constant's format.
                    using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(hash, ExpectedSha256, StringComparison.Ordinal)) throw new InvalidDataException("Integrity verification failed. Download the installer again.");
                    return data;
                }
            }
        }

        /// <summary>
        /// Returns only file entries (names not ending in "/") in archive order; directory entries
        /// are validated but not returned, since InstallPayload creates parent folders from file
        /// paths.
        /// </summary>
        private static List<ZipArchiveEntry> ValidateArchive(ZipArchive archive)
        {
            // Allows 1 to 1000 entries, counting directory entries.
            if (archive.Entries.Count == 0 || archive.Entries.Count > 1000) throw new InvalidDataException("The archive contains an invalid number of files.");
            // Case-insensitive, so "A.js" and "a.js", which land on one file on a case-insensitive
            // Windows volume, count as duplicates.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<ZipArchiveEntry>();
            long expanded = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                ValidateEntryName(entry.FullName);
                if (!paths.Add(entry.FullName)) throw new InvalidDataException("The archive contains a duplicate path.");
                // The high 16 bits of ExternalAttributes carry a Unix mode for archives made on
                // Unix; 0xF000 masks the file type and 0xA000 is the symbolic-link type.
                int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                if (mode == 0xA000) throw new InvalidDataException("Symbolic links are not allowed in the archive.");
                // Length is the declared uncompressed size; the 5 MiB cap applies per entry, and
                // InstallPayload later compares bytes written with it.
                if (entry.Length < 0 || entry.Length > 5 * 1024 * 1024) throw new InvalidDataException("An archived file exceeds the size limit.");
                // checked makes an overflowing sum throw OverflowException instead of wrapping.
                checked { expanded += entry.Length; }
                if (expanded > MaximumExpandedBytes) throw new InvalidDataException("The expanded archive exceeds the size limit.");
                if (!entry.FullName.EndsWith("/", StringComparison.Ordinal)) files.Add(entry);
            }
            // A regular file cannot also be used as a parent directory on disk.
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry file in files) fileNames.Add(file.FullName);
            // With a file "a/b.js", a directory entry "a/b.js/" is rejected by the first test and
            // an entry "a/b.js/c.js" by the ancestor walk, which tries "a/b.js" and then "a".
            foreach (ZipArchiveEntry e in archive.Entries)
            {
                // For a file entry the trimmed name is itself, so only its ancestors are tested; a
                // directory entry is also tested as itself.
                string parent = e.FullName.TrimEnd('/');
                if (e.FullName.EndsWith("/", StringComparison.Ordinal) && fileNames.Contains(parent)) throw new InvalidDataException("A file and directory share the same path.");
                int slash = parent.LastIndexOf('/');
                while (slash >= 0)
                {
                    parent = parent.Substring(0, slash);
                    if (fileNames.Contains(parent)) throw new InvalidDataException("A file path is also used as a directory.");
                    slash = parent.LastIndexOf('/');
                }
            }
            ZipArchiveEntry manifestEntry = archive.GetEntry("manifest.json");
            // A missing manifest and one larger than 64 KiB give the same message.
            if (manifestEntry == null || manifestEntry.Length > 64 * 1024) throw new InvalidDataException("The archive is missing manifest.json.");
            Dictionary<string, object> manifest;
            using (Stream s = manifestEntry.Open())
            using (StreamReader reader = new StreamReader(s, new UTF8Encoding(false, true)))
                manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            object nameObject, versionObject, manifestVersionObject;
            // Needs a string name starting with "Gartevia", a version string equal to Version, and
            // manifest_version convertible to 3; a string "3" also passes, and a non-numeric value
            // makes Convert throw its own exception, still caught in Main.
            if (manifest == null || !manifest.TryGetValue("name", out nameObject) || !(nameObject is string) || !((string)nameObject).StartsWith("Gartevia", StringComparison.Ordinal)
                || !manifest.TryGetValue("version", out versionObject) || !string.Equals(versionObject as string, Version, StringComparison.Ordinal)
                || !manifest.TryGetValue("manifest_version", out manifestVersionObject) || Convert.ToInt32(manifestVersionObject) != 3)
                throw new InvalidDataException("The embedded extension name, version, or manifest is invalid.");
            return files;
        }

        /// <summary>
        /// Rejects names that could leave the target or that Windows cannot create: leading slash,
        /// backslash, rooted forms, empty segments such as "a//b.js", "." and "..", a trailing dot
        /// or space, control characters, &lt;&gt;:"|?* and device names. One trailing slash marks a
        /// directory and is stripped before splitting.
        /// </summary>
        private static void ValidateEntryName(string name)
        {
            // Path.IsPathRooted also catches drive-relative names such as "C:evil.js" that do not
            // start with a slash.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 512 || name[0] == '/' || name.IndexOf('\\') >= 0 || Path.IsPathRooted(name)) throw new InvalidDataException("An archived path is unsafe.");
            string pathPart = name.EndsWith("/", StringComparison.Ordinal) ? name.Substring(0, name.Length - 1) : name;
            foreach (var part in pathPart.Split('/'))
            {
                if (string.IsNullOrWhiteSpace(part) || part == "." || part == ".." || part.Length > 128 || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal)) throw new InvalidDataException("An archived file name is unsafe.");
                foreach (char c in part) if (c < 32 || "<>:\"|?*".IndexOf(c) >= 0) throw new InvalidDataException("An archived file name contains an unsafe character.");
                // Uses the text before the first dot, so "CON.txt" and "con.tar.gz" are rejected,
                // as are COM1–COM9 and LPT1–LPT9, while "COM0" and "CONSOLE" pass.
                string root = part.Split('.')[0].ToUpperInvariant();
                if (root == "CON" || root == "PRN" || root == "AUX" || root == "NUL" || ((root.StartsWith("COM", StringComparison.Ordinal) || root.StartsWith("LPT", StringComparison.Ordinal)) && root.Length == 4 && root[3] >= '1' && root[3] <= '9')) throw new InvalidDataException("An archived file uses a reserved name.");
            }
        }

        /// <summary>
        /// Accepts only a folder directly inside the temp directory whose name is the prefix plus
        /// at least three characters: "&lt;temp&gt;\gartevia-installer-test-abc" passes, while
        /// "-ab" or a deeper subfolder fails. Returns the full path without a trailing separator.
        /// </summary>
        private static string ValidateTestTarget(string raw)
        {
            // Trimming separators makes GetDirectoryName return the parent rather than the folder
            // itself when the input ends in a separator.
            string full = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(full), temp, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("gartevia-installer-test-", StringComparison.Ordinal) || Path.GetFileName(full).Length < "gartevia-installer-test-".Length + 3)
                throw new InvalidOperationException("Test extraction is restricted to a separate gartevia-installer-test-* folder directly inside the system TEMP directory.");
            EnsureNoReparsePoints(full);
            return full;
        }

        /// <summary>
        /// Builds LocalAppData\Programs\Gartevia\extension without creating it; throws IOException
        /// when the special folder is empty or not rooted.
        /// </summary>
        internal static string InstallationTarget()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData) || !Path.IsPathRooted(localAppData)) throw new IOException("Your local application-data folder could not be located.");
            return Path.Combine(localAppData, "Programs", "Gartevia", "extension");
        }

        /// <summary>
        /// Walks from the path up to the root, checking each component's attributes. Components
        /// that do not exist yet are skipped through the not-found catches, so a path still to be
        /// created passes when its existing ancestors have no reparse point.
        /// </summary>
        private static void EnsureNoReparsePoints(string target)
        {
            string path = Path.GetFullPath(target);
            while (!string.IsNullOrEmpty(path))
            {
                try
                {
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("The installation path contains a symbolic link or junction. Use a regular folder.");
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                string parent = Path.GetDirectoryName(path);
                // At the root GetDirectoryName returns null and the loop condition ends the walk;
                // this test also stops it if a parent comes back equal to the path.
                if (string.Equals(parent, path, StringComparison.OrdinalIgnoreCase)) break;
                path = parent;
            }
        }

        /// <summary>
        /// Works in two passes: the first checks every output path before anything is written, so a
        /// bad entry aborts with no file changed; the second creates folders and writes files.
        /// Files already in the target that the archive lacks are left in place.
        /// </summary>
        internal static void InstallPayload(string destination)
        {
            // Normalizing and trimming lets the prefix test append exactly one separator: "C:\x\"
            // becomes "C:\x", and outputs must start with "C:\x\".
            string target = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            EnsureNoReparsePoints(target);
            byte[] payload = ReadVerifiedPayload();
            using (var stream = new MemoryStream(payload))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                var entries = ValidateArchive(archive);
                foreach (ZipArchiveEntry entry in entries)
                {
                    string output = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // The trailing separator makes a sibling such as "C:\x-evil\a.js" fail against
                    // "C:\x\".
                    if (!output.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A file path escaped the installation folder.");
                    EnsureNoReparsePoints(output);
                }
                Directory.CreateDirectory(target);
                foreach (ZipArchiveEntry entry in entries)
                {
                    string output = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Checked again because folders created earlier in this pass were skipped as
                    // missing during the first pass.
                    EnsureNoReparsePoints(output);
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    // The temporary file sits beside the output in the same folder, with a GUID in
                    // its name; FileMode.CreateNew throws rather than overwrite an existing file.
                    string temp = output + ".gartevia-" + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (Stream source = entry.Open()) using (var tempFile = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(tempFile);
                        // A size different from the declared length throws, and the finally block
                        // removes the temporary file.
                        if (new FileInfo(temp).Length != entry.Length) throw new InvalidDataException("A file was not written completely.");
                        // File.Replace swaps in an existing file, with no backup kept; File.Move
                        // handles a new one.
                        if (File.Exists(output)) File.Replace(temp, output, null);
                        else File.Move(temp, output);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
            }
        }

        /// <summary>
        /// Throws a plain Exception at the first check that misbehaves, which Main turns into exit
        /// code 2; an unsafe name must raise InvalidDataException, and any other exception type
        /// escapes.
        /// </summary>
        private static void RunSelfTests()
        {
            string[] unsafeNames = { "../evil.js", "/evil.js", "a\\b.js", "a/../b.js", "a//b.js", "C:evil.js", "a/CON.txt", "a/name.", "a/name ", "a/*x" };
            foreach (string name in unsafeNames)
            {
                bool rejected = false;
                try { ValidateEntryName(name); } catch (InvalidDataException) { rejected = true; }
                if (!rejected) throw new Exception("Unsafe path was not rejected: " + name);
            }
            // A valid nested name must pass; if it throws, the exception propagates.
            ValidateEntryName("lib/whatsapp.js");
            bool targetRejected = false;
            // A temp subfolder without the prefix must be refused with InvalidOperationException.
            try { ValidateTestTarget(Path.Combine(Path.GetTempPath(), "outside-gartevia")); }
            catch (InvalidOperationException) { targetRejected = true; }
            if (!targetRejected) throw new Exception("Test extraction outside the permitted folder was not rejected.");
        }
    }

    /// <summary>
    /// Fixed-size setup dialog laid out with absolute pixel positions. The install button and the
    /// hidden completed panel occupy the same area, and only one of them is shown at a time.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        private readonly Button install;
        private readonly Label status;
        private readonly FlowLayoutPanel completed;
        private readonly Color Ink = Color.FromArgb(15, 23, 42);
        private readonly Color Muted = Color.FromArgb(71, 85, 105);
        private readonly Color Cobalt = Color.FromArgb(36, 79, 229);
        /// <summary>
        /// Field initializers run before the constructor body, so an unresolved LocalAppData makes
        /// construction throw, and Main shows that message.
        /// </summary>
        private readonly string target = Program.InstallationTarget();

        internal SetupWindow()
        {
            Text = "ElteBex · " + Program.Version;
            // Takes the icon associated with this executable.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(660, 630);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10F);

            Controls.Add(new Label { Text = "Q", Location = new Point(34, 28), Size = new Size(38, 38), Font = new Font("Segoe UI Semibold", 21F), ForeColor = Color.White, BackColor = Cobalt, TextAlign = ContentAlignment.MiddleCenter });
            AddText("Gartevia", 84, 21, 300, 42, 25F, true, Ink);
            AddText("CHROME EXTENSION  /  LOCAL PROTOTYPE " + Program.Version, 86, 66, 540, 23, 8F, false, Muted);
            Controls.Add(new Panel { Location = new Point(34, 103), Size = new Size(592, 1), BackColor = Color.FromArgb(226, 232, 240) });
            AddText("Set up Gartevia in Chrome", 32, 123, 598, 39, 21F, true, Ink);
            AddText("Prepare the files, then connect the folder in your browser.", 34, 172, 592, 29, 10F, false, Muted);

            AddStep("1", "Save the extension files", "This installer creates a permanent folder on your computer.", 220);
            AddText("EXTENSION FOLDER", 34, 294, 592, 22, 8F, true, Muted);
            // Read-only, so the path can be selected and copied but not edited.
            TextBox folder = new TextBox { Text = target, ReadOnly = true, Location = new Point(34, 320), Size = new Size(592, 28), BackColor = Color.FromArgb(248, 250, 252), ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9F), AccessibleName = "Extension installation folder" };
            Controls.Add(folder);
            AddStep("2", "Connect the folder in Chrome", "Enable Developer mode, click Load unpacked, and select this folder.", 375);

            status = new Label { Text = "Ready to prepare the folder. Keep it on your computer after setup.", Location = new Point(34, 460), Size = new Size(592, 52), ForeColor = Muted, Font = new Font("Segoe UI", 9F) };
            Controls.Add(status);

            install = MakeButton("Prepare extension files", 34, 527, 592, Cobalt, Color.White);
            install.Click += InstallClicked;
            Controls.Add(install);

            // FlowLayoutPanel places the buttons in order and ignores the zero locations
            // MakeButton gives them, spacing them with each button's Margin.
            completed = new FlowLayoutPanel { Location = new Point(34, 520), Size = new Size(602, 94), Visible = false, WrapContents = true };
            Button chrome = MakeButton("Open Chrome extensions", 0, 0, 286, Cobalt, Color.White);
            chrome.Click += delegate { LaunchChromeExtensions(); };
            Button copy = MakeButton("Copy folder path", 0, 0, 296, Color.FromArgb(241, 245, 249), Ink);
            // Clipboard failures are reported through ShowError instead of escaping the handler.
            copy.Click += delegate { try { Clipboard.SetText(target); status.Text = "Folder path copied. Click Load unpacked in Chrome and paste the path into the folder picker."; } catch (Exception error) { ShowError(error); } };
            Button open = MakeButton("Open the extension folder", 0, 0, 592, Color.FromArgb(241, 245, 249), Ink);
            // The path is quoted so a folder containing spaces reaches Explorer as one argument.
            open.Click += delegate { try { ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", "\"" + target + "\""); psi.UseShellExecute = true; Process.Start(psi); } catch (Exception error) { ShowError(error); } };
            completed.Controls.Add(chrome); completed.Controls.Add(copy); completed.Controls.Add(open);
            Controls.Add(completed);

            // InstallClicked finds and hides this label by its Top of 581, so moving it breaks
            // that lookup.
            AddText("CHROME 116+  /  NO ACCOUNT OR LICENSE KEY REQUIRED", 34, 581, 592, 22, 8F, false, Muted);
        }

        /// <summary>
        /// Adds a label at a fixed pixel position in semibold or regular Segoe UI.
        /// </summary>
        private void AddText(string text, int x, int y, int width, int height, float size, bool semibold, Color color)
        {
            Controls.Add(new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font(semibold ? "Segoe UI Semibold" : "Segoe UI", size), ForeColor = color });
        }
        /// <summary>
        /// Draws a numbered badge at x 34 with the title just above y and the detail 30 pixels
        /// below it.
        /// </summary>
        private void AddStep(string number, string title, string detail, int y)
        {
            Controls.Add(new Label { Text = number, Location = new Point(34, y), Size = new Size(26, 26), Font = new Font("Segoe UI Semibold", 10F), ForeColor = Cobalt, BackColor = Color.FromArgb(238, 242, 255), TextAlign = ContentAlignment.MiddleCenter });
            AddText(title, 72, y - 3, 554, 29, 12F, true, Ink);
            AddText(detail, 72, y + 30, 554, 42, 9F, false, Muted);
        }
        /// <summary>
        /// Flat, borderless button 38 pixels high; its Margin only matters inside the
        /// FlowLayoutPanel.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int width, Color background, Color foreground)
        {
            Button button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 38), BackColor = background, ForeColor = foreground, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 0, 10, 8) };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Runs on the UI thread, so Refresh repaints the status before the blocking install. The
        /// button stays disabled while it runs and is re-enabled only on failure.
        /// </summary>
        private void InstallClicked(object sender, EventArgs args)
        {
            install.Enabled = false;
            status.Text = "Verifying the package and preparing the extension folder...";
            status.Refresh();
            try
            {
                Program.InstallPayload(target);
                install.Visible = false;
                status.Text = "Files are ready. Open Chrome extensions, enable Developer mode, click Load unpacked, and select the extension folder.";
                completed.Visible = true;
                // The completed panel spans y 520 to 614 and would overlap the footer at 581, so
                // the footer is hidden.
                foreach (Control control in Controls) if (control is Label && control.Top == 581) control.Visible = false;
            }
            catch (Exception error)
            {
                install.Enabled = true;
                status.Text = "Setup could not be completed. Review the error, then try again.";
                ShowError(error);
            }
        }

        private void LaunchChromeExtensions()
        {
            try
            {
                string[] candidates = new string[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")
                };
                foreach (string chrome in candidates)
                {
                    // IsPathRooted drops candidates whose special folder came back empty, such as
                    // ProgramFilesX86 on a 32-bit system, which would leave a relative path.
                    if (Path.IsPathRooted(chrome) && File.Exists(chrome)) { Process.Start(new ProcessStartInfo(chrome, "chrome://extensions") { UseShellExecute = true }); return; }
                }
                MessageBox.Show("Open Google Chrome and enter chrome://extensions in the address bar.", "Gartevia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error) { ShowError(error); }
        }

        /// <summary>
        /// Passing the form as owner keeps the message box above this window.
        /// </summary>
        private void ShowError(Exception error)
        {
            MessageBox.Show(this, error.Message, "Gartevia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
