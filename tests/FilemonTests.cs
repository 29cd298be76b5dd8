/*
 * Runs Filemon as a separate process with HOME set to a per-test temporary folder and passes it an
 * XML list of files, each with an action code. The tests then check which files get deleted,
 * restored from Documents\Crysis2Tool, or left alone. When the Crysis2Tool process is started,
 * each test first checks that Filemon is still waiting while the tool runs. It then closes the
 * tool's standard input and expects Filemon to finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Filemon.Tests
{
    // Runs the built Filemon with HOME in a fresh folder, against the stand-in from stubs/.
    public class FilemonTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own temporary folder.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory().FullName;

        public FilemonTests() => Directory.CreateDirectory(Path.Combine(home, "Documents"));

        public void Dispose() => Directory.Delete(home, true);

        string Write(string name, string text)
        {
            string path = Path.Combine(home, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The path is resolved four levels up from the test output directory. Standard input is
        /// redirected so a test can close it later to end the tool.
        /// </summary>
        static Process StartTool() => Process.Start(new ProcessStartInfo(
            Path.GetFullPath("../../../../stubs/Crysis2Tool", AppContext.BaseDirectory)) { RedirectStandardInput = true });

        Process StartFilemon(string list)
        {
            var info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Filemon.dll"));
            info.ArgumentList.Add(list);
            // The assertions expect the backup under this HOME's Documents folder to be restored.
            info.Environment["HOME"] = home;
            return Process.Start(info);
        }

        [Fact]
        public void RestoresFilesOnceTheToolExits()
        {
            string created = Write("created.txt", "new");
            string overwritten = Write("overwritten.txt", "changed");
            string other = Write("other.txt", "other");
            string noBackup = Write("nobackup.txt", "changed");
            // Only overwritten.txt gets a backup, so nobackup.txt, with the same action 1, must
            // stay unchanged.
            Write(@"Documents\Crysis2Tool\overwritten.txt", "saved");
            string list = Write("list.xml", $"<files><e src='{created}' action='0'/><e src='{overwritten}' action='1'/>" +
                $"<e src='{other}' action='2'/><e src='{noBackup}' action='1'/></files>");

            using Process tool = StartTool();
            using Process filemon = StartFilemon(list);
            // Filemon still running after one second means it is waiting on the tool and has
            // changed nothing yet.
            Assert.False(filemon.WaitForExit(1000));
            Assert.True(File.Exists(created) && File.Exists(list));
            Assert.Equal("changed", File.ReadAllText(overwritten));

            // The tool is expected to exit here, after which Filemon acts on the list and deletes
            // it.
            tool.StandardInput.Close();
            Assert.True(filemon.WaitForExit(30000));
            Assert.Equal(0, filemon.ExitCode);
            Assert.False(File.Exists(created));
            Assert.Equal("saved", File.ReadAllText(overwritten));
            Assert.Equal("other", File.ReadAllText(other));
            Assert.Equal("changed", File.ReadAllText(noBackup));
            Assert.False(File.Exists(list));
        }

        [Fact]
        public void KeepsEverythingWhenNoToolRuns()
        {
            string created = Write("created.txt", "new");
            string list = Write("list.xml", $"<files><e src='{created}' action='0'/></files>");

            using Process filemon = StartFilemon(list);
            // With no tool running, Filemon exits at once with code 0 and leaves every file in
            // place.
            Assert.True(filemon.WaitForExit(10000));
            Assert.Equal(0, filemon.ExitCode);
            Assert.True(File.Exists(created) && File.Exists(list));
        }

        [Fact]
        public void FailsAndKeepsAListThatIsNotWellFormed()
        {
            // This list is cut off mid-element.
            string list = Write("list.xml", "<files><e");

            using Process tool = StartTool();
            using Process filemon = StartFilemon(list);
            Assert.False(filemon.WaitForExit(1000));
            tool.StandardInput.Close();
            Assert.True(filemon.WaitForExit(30000));
            // Parsing fails only after the tool exits, giving a non-zero exit code while the list
            // is kept.
            Assert.NotEqual(0, filemon.ExitCode);
            Assert.True(File.Exists(list));
        }
    }
}
