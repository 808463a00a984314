/*
 * Tests of the compression command-line tool. Each test calls the tool's entry point with an
 * argument array, then checks the return code, the captured console text, the log file and the
 * sorted entry names of the archive it wrote. The constructor builds a.txt, dir/b.txt and
 * dir/sub/c.txt in a new temp folder and makes that folder current, so relative paths in the
 * arguments resolve there. Dispose restores the folder and deletes the tree. The asserted exit
 * codes are 0 for success, -1 for a bad command line, -2 when an existing archive can't be deleted
 * and -3 when work on the archive fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BrariVan.Tool.CompressionTool.Tests
{
    // Runs the program through its own Main in a fresh temp folder, with the console captured.
    // All tests stay in this one class, so they run one after another.
    public class CompressionToolTests : IDisposable
    {
        readonly string _oldDir = Environment.CurrentDirectory;
        readonly string _dir = Directory.CreateTempSubdirectory("ct").FullName;

        public CompressionToolTests()
        {
            // The current directory is process-wide, and xUnit builds a new instance for each
            // test, so every test starts with the same three files.
            Environment.CurrentDirectory = _dir;
            File.WriteAllText("a.txt", "a");
            Directory.CreateDirectory(Path.Combine("dir", "sub"));
            File.WriteAllText(Path.Combine("dir", "b.txt"), "b");
            File.WriteAllText(Path.Combine("dir", "sub", "c.txt"), "c");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldDir;
            // The recursive delete also removes the archives and logs the tests write.
            Directory.Delete(_dir, true);
        }

        static (int Code, string Output) Run(params string[] args)
        {
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes one string[] parameter, so the array is wrapped in an object[]; the
                // int cast expects Main to return int.
                MethodInfo main = Assembly.Load("CompressionTool").EntryPoint;
                return ((int)main.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                // Restoring in finally keeps later output visible even when Invoke throws.
                Console.SetOut(oldOut);
            }
        }

        static string[] Entries(string zip)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // Sorting makes the assertions independent of archive order; folder entries end
                // with '/'.
                return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
            }
        }

        [Fact]
        public void PacksFilesAndFolders()
        {
            (int code, string output) = Run("/input:a.txt", "/input:dir", "/zip:out.zip");

            Assert.Equal(0, code);
            Assert.Contains("Adding 'a.txt'... done", output);
            Assert.Contains("Adding 'dir'... done", output);
            Assert.Contains("Finished.", output);
            // A folder's contents go in at the archive root, without a "dir/" prefix, and its
            // subfolder gets its own "sub/" entry.
            Assert.Equal(new[] { "a.txt", "b.txt", "sub/", "sub/c.txt" }, Entries("out.zip"));
        }

        [Fact]
        public void UsageExamplePacksUnderPath()
        {
            // The usage's example runs as printed once its paths are real ones.
            string usage = Run().Output;
            // The example is the first line after "EXAMPLE:", trimmed.
            string example = usage.Split('\n').SkipWhile(l => l != "EXAMPLE:").ElementAt(1).Trim();
            // Placeholder paths are swapped for fixture paths, and the first token, the program
            // name, is dropped.
            string[] args = example.Replace("myfile.exe", "a.txt").Replace("c:\\temp", "dir").Split(' ').Skip(1).ToArray();

            Assert.Equal(0, Run(args).Code);
            // The example packs everything under a "mypath/" prefix and names output.zip and
            // zip.log itself.
            Assert.Equal(new[] { "mypath/", "mypath/a.txt", "mypath/b.txt", "mypath/sub/", "mypath/sub/c.txt" }, Entries("output.zip"));
            Assert.Contains("Finished.", File.ReadAllText("zip.log"));
        }

        [Fact]
        public void LogGetsMessagesAndFallsBackToConsole()
        {
            (int code, string output) = Run("/input:a.txt", "/zip:out.zip", "/log:zip.log");

            Assert.Equal(0, code);
            // With a working log, nothing reaches the console.
            Assert.Equal("", output);
            // Messages end with CRLF in the log.
            Assert.Equal("Adding 'a.txt'... done\r\nFinished.\r\n", File.ReadAllText("zip.log"));

            (code, output) = Run("/input:a.txt", "/zip:out.zip", "/log:nodir/zip.log");

            Assert.Equal(0, code);
            // "nodir" doesn't exist, so writing the log fails; one exception line is printed, and
            // the messages then go to the console.
            Assert.Single(output.Split('\n'), l => l.StartsWith("Exception ") && l.Contains("caught when trying to write to log file nodir/zip.log"));
            Assert.Contains("Adding 'a.txt'... done", output);
            Assert.Contains("Finished.", output);
        }

        [Fact]
        public void BadCommandLinesPrintUsage()
        {
            // A bare /zip and an empty value both count as missing.
            foreach (string zip in new[] { "/zip", "/zip:" })
            {
                (int code, string output) = Run("/input:a.txt", zip);
                Assert.Equal(-1, code);
                Assert.Contains("ERROR: Value of parameter /zip is missing.", output);
                Assert.Contains("USAGE:", output);
            }

            (int code2, string output2) = Run("/zip:out.zip");
            Assert.Equal(-1, code2);
            Assert.Contains("ERROR: Input file/folder is not specified", output2);

            (int code3, string output3) = Run("/input:a.txt", "/ZIP:out.zip", "stray");
            Assert.Equal(-1, code3);
            // Names are case-sensitive, so /ZIP is reported and ignored. The stray positional
            // argument is dropped silently, and no archive is made.
            Assert.Contains("Parameter '/ZIP' was not recognized and will be ignored. Please check the spelling.", output3);
            Assert.Contains("ERROR: Parameter /zip is missing.", output3);
            Assert.DoesNotContain("stray", output3);
            Assert.False(File.Exists("out.zip"));
        }

        [Fact]
        public void ExistingArchiveIsReplaced()
        {
            // The second run must replace this archive, not add to it.
            Run("/input:dir", "/zip:out.zip");
            (int code, _) = Run("/input:a.txt", "/zip:out.zip");

            Assert.Equal(0, code);
            Assert.Equal(new[] { "a.txt" }, Entries("out.zip"));

            (code, string output) = Run("/input:a.txt", "/zip:/proc/version");
            Assert.Equal(-2, code);
            Assert.Contains("caught when deleting existing archive /proc/version. Exiting...", output);
        }

        [Fact]
        public void PackingFailures()
        {
            (int code, string output) = Run("/input:nope", "/input:a.txt", "/zip:out.zip");

            Assert.Equal(0, code);
            Assert.Contains("caught when adding nope. The item will be ignored.", output);
            Assert.Equal(new[] { "a.txt" }, Entries("out.zip"));

            (code, output) = Run("/input:a.txt", "/zip:nodir/out.zip");
            // A missing folder for the archive stops the whole run.
            Assert.Equal(-3, code);
            Assert.Contains("caught when working on archive nodir/out.zip. Exiting...", output);
        }
    }
}
