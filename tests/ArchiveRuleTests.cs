/*
 * Tests the archive checks by building small zip files in memory and handing each one to the
 * program's non-public static ValidateArchive method through reflection. One package is accepted,
 * and every other case must be rejected with an InvalidDataException whose message matches
 * exactly. Each test builds a fresh archive, so no state is shared between cases.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

namespace ElteBex.Tests
{
    public class ArchiveRuleTests
    {
        /// <summary>
        /// This manifest passes validation; each failing manifest case below changes exactly one of
        /// its three fields.
        /// </summary>
        private const string Manifest = "{\"manifest_version\": 3, \"name\": \"Gartevia\", \"version\": \"0.5.0\"}";

        private static object Call(string method, object argument)
        {
            // Reflection wraps any exception thrown by the target in TargetInvocationException, so
            // the inner exception is rethrown to let Assert.Throws see the validator's own type
            // and message.
            try { return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { argument }); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        // Builds a zip in memory from name/content pairs (null content: no data written) and validates it.
        private static void Validate(params string[] namesAndContents)
        {
            // Arguments alternate between name and content, so an odd count makes the content
            // lookup run past the end of the array.
            var memory = new MemoryStream();
            // leaveOpen is true so that disposing the writer, which finishes the zip's central
            // directory, leaves the stream readable for the second ZipArchive.
            using (var writer = new ZipArchive(memory, ZipArchiveMode.Create, true))
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    ZipArchiveEntry entry = writer.CreateEntry(namesAndContents[i]);
                    // An entry whose content is the word symlink also gets its external attributes
                    // set; the symbolic-link case depends on this, and the word itself is still
                    // written as data.
                    if (namesAndContents[i + 1] == "symlink") entry.ExternalAttributes = 0xA1FF << 16;
                    using (Stream s = entry.Open()) { byte[] data = Encoding.UTF8.GetBytes(namesAndContents[i + 1] ?? ""); s.Write(data, 0, data.Length); }
                }
            // The stream must be rewound after writing, or the reader would start at its end.
            memory.Position = 0;
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Read)) Call("ValidateArchive", archive);
        }

        [Fact]
        public void AcceptsPackageWithFoldersAndFiles()
        {
            // Besides the manifest, this accepted package has a directory entry ("lib/", no data)
            // and the names COM10 and CONSOLE, while the case with "aux" must be rejected.
            Validate("manifest.json", Manifest, "lib/", null, "lib/COM10.js", "x", "CONSOLE.txt", "x");
        }

        /// <summary>
        /// The first case passes no entries at all, so the archive is empty and fails the
        /// file-count check.
        /// </summary>
        [Theory]
        [InlineData("The archive contains an invalid number of files.")]
        [InlineData("An archived file name is unsafe.", "manifest.json", Manifest, "lib/../x.js", "x")]
        [InlineData("An archived path is unsafe.", "manifest.json", Manifest, "lib\\x.js", "x")]
        [InlineData("An archived file uses a reserved name.", "manifest.json", Manifest, "lib/aux.js", "x")]
        [InlineData("An archived file name contains an unsafe character.", "manifest.json", Manifest, "lib/a|b.js", "x")]
        [InlineData("The archive contains a duplicate path.", "manifest.json", Manifest, "a.js", "x", "A.js", "y")]
        [InlineData("Symbolic links are not allowed in the archive.", "manifest.json", Manifest, "link", "symlink")]
        [InlineData("A file path is also used as a directory.", "manifest.json", Manifest, "lib", "x", "lib/a.js", "y")]
        [InlineData("A file and directory share the same path.", "manifest.json", Manifest, "lib", "x", "lib/", null)]
        [InlineData("The archive is missing manifest.json.", "lib/a.js", "x")]
        [InlineData("The embedded extension name, version, or manifest is invalid.", "manifest.json", "{\"manifest_version\": 3, \"name\": \"Gartevia\", \"version\": \"0.4.0\"}")]
        [InlineData("The embedded extension name, version, or manifest is invalid.", "manifest.json", "{\"manifest_version\": 2, \"name\": \"Gartevia\", \"version\": \"0.5.0\"}")]
        [InlineData("The embedded extension name, version, or manifest is invalid.", "manifest.json", "{\"manifest_version\": 3, \"name\": \"Other\", \"version\": \"0.5.0\"}")]
        public void RejectsUnsafeOrWrongArchives(string message, params string[] namesAndContents)
        {
            // Assert.Throws requires exactly InvalidDataException, not a subclass.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Validate(namesAndContents)).Message);
        }
    }
}
