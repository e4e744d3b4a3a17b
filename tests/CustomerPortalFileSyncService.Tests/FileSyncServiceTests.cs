/*
 * Drives FileSyncService through a subclass that exposes its protected start and stop calls, and
 * checks that files in the source folders reach their paired target folders. Each test gets a
 * fresh instance. The constructor makes a random temp directory the working directory, creates
 * five folder pairs on D: and builds the service, and Dispose stops it and restores the working
 * directory. Results are awaited by polling with HasText, since a copy is not assumed to be done
 * when a call returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace CustomerPortalFileSyncService.Tests
{
    // One class: the tests change the process's working directory, so they must run one after another.
    public class FileSyncServiceTests : IDisposable
    {
        private class TestService : FileSyncService
        {
            public void RunOnStart() => OnStart(new string[0]);
            public void RunOnStop() => OnStop();
        }

        private const string SourceA = @"D:\FileSyncTest\PairA\FolderA", TargetA = @"D:\FileSyncTest\PairA\FolderB";
        /// <summary>
        /// Captured before the constructor changes the working directory, so Dispose can put it
        /// back.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly TestService service;

        public FileSyncServiceTests()
        {
            Directory.CreateDirectory(directory);
            Environment.CurrentDirectory = directory;
            // Pair i gets folders lettered 2i and 2i+1. For example, i = 0 gives PairA\FolderA and
            // FolderB, and i = 4 gives PairE\FolderI and FolderJ.
            for (int i = 0; i < 5; i++)
            {
                string pair = @"D:\FileSyncTest\Pair" + (char)('A' + i) + @"\Folder";
                Directory.CreateDirectory(pair + (char)('A' + 2 * i));
                Directory.CreateDirectory(pair + (char)('B' + 2 * i));
            }
            service = new TestService();
        }

        public void Dispose()
        {
            // Runs even after a test that has already called RunOnStop, so in that case the
            // service is stopped twice.
            service.RunOnStop();
            Environment.CurrentDirectory = oldDirectory;
            // An IOException is ignored so that a file still in use cannot fail the test during
            // cleanup.
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }

        /// <summary>
        /// Retries every 100 ms until the file exists with exactly this text, or returns false once
        /// the given number of seconds have passed. An IOException, as when the file is held or
        /// half written, just means trying again.
        /// </summary>
        private static bool HasText(string path, string text, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                try
                {
                    if (File.Exists(path) && File.ReadAllText(path) == text) return true;
                }
                catch (IOException) { }
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void StartCopiesMissingFilesAndKeepsExistingOnes()
        {
            Directory.CreateDirectory(Path.Combine(SourceA, "sub"));
            File.WriteAllText(Path.Combine(SourceA, "a.txt"), "a");
            File.WriteAllText(Path.Combine(SourceA, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(SourceA, "kept.txt"), "new");
            // The target already has a differing kept.txt, and the last assertion expects it to
            // stay unchanged.
            File.WriteAllText(Path.Combine(TargetA, "kept.txt"), "old");
            // The fifth pair, FolderI to FolderJ, shows that pairs beyond the first are synced
            // too.
            File.WriteAllText(Path.Combine(@"D:\FileSyncTest\PairE\FolderI", "e.txt"), "e");

            service.RunOnStart();

            Assert.True(HasText(Path.Combine(TargetA, "a.txt"), "a"));
            Assert.True(HasText(Path.Combine(TargetA, "sub", "b.txt"), "b"));
            Assert.True(HasText(Path.Combine(@"D:\FileSyncTest\PairE\FolderJ", "e.txt"), "e"));
            // This is read directly without polling, after the earlier waits.
            Assert.Equal("old", File.ReadAllText(Path.Combine(TargetA, "kept.txt")));
        }

        [Fact]
        public void FileCreatedWhileRunningIsCopiedOnceFree()
        {
            Directory.CreateDirectory(Path.Combine(SourceA, "sub"));
            service.RunOnStart();

            // FileShare.None shuts out other readers while the writer sleeps, so the service can
            // only copy held.txt after it is closed.
            using (var writer = new StreamWriter(new FileStream(Path.Combine(SourceA, "held.txt"), FileMode.CreateNew, FileAccess.Write, FileShare.None)))
            {
                writer.Write("held");
                writer.Flush();
                Thread.Sleep(1000);
            }
            File.WriteAllText(Path.Combine(SourceA, "sub", "c.txt"), "c");

            Assert.True(HasText(Path.Combine(TargetA, "held.txt"), "held"));
            Assert.True(HasText(Path.Combine(TargetA, "sub", "c.txt"), "c"));
        }

        [Fact]
        public void FileCreatedAfterStopIsNotCopied()
        {
            service.RunOnStart();
            service.RunOnStop();

            // This is written after the stop, so HasText must still find nothing after its
            // 3-second wait.
            File.WriteAllText(Path.Combine(SourceA, "late.txt"), "late");

            Assert.False(HasText(Path.Combine(TargetA, "late.txt"), "late", 3));
        }
    }
}
