/*
 * Mirrors files from each of five source folders into a paired target folder, running as a Windows
 * service. The constructor builds the folder pairs and then one watcher per source folder. OnStart
 * sets the isSyncing gate, turns the watchers on and copies every source file that has no
 * counterpart in the target yet. Each Created event checks the gate, waits until the new file can
 * be opened exclusively, and then starts a copy that retries on sharing or lock violations. None
 * of these copies are awaited by their callers, so they run in the background.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace CustomerPortalFileSyncService
{
    public class FileSyncService : ServiceBase
    {
        /// <summary>
        /// Item1 is the source folder and Item2 is the target folder; watchers and path mapping
        /// both rely on this order.
        /// </summary>
        private List<Tuple<string, string>> folderPairs;
        private List<FileSystemWatcher> watchers;
        /// <summary>
        /// OnStart sets this gate to true and OnStop sets it to false; OnFileCreated ignores events
        /// while it is false.
        /// </summary>
        private bool isSyncing = false;
        private IContainer components = null;

        public FileSyncService()
        {
            InitializeComponent();
            InitializeFolderPairs();
            // Must run after InitializeFolderPairs, because it builds one watcher for each entry
            // in folderPairs.
            InitializeWatchers();
        }

        protected override void OnStart(string[] args)
        {
            isSyncing = true;
            foreach (var watcher in watchers)
            {
                watcher.EnableRaisingEvents = true;
            }
            // Runs after the watchers are enabled, so a file created during this scan can be
            // copied by both paths; the overwrite flag lets the second copy replace the first.
            SyncAllFolders();
        }

        protected override void OnStop()
        {
            isSyncing = false;
            foreach (var watcher in watchers)
            {
                watcher.EnableRaisingEvents = false;
            }
        }

        private void InitializeFolderPairs()
        {
            folderPairs = new List<Tuple<string, string>>
            {
                Tuple.Create(@"D:\FileSyncTest\PairA\FolderA", @"D:\FileSyncTest\PairA\FolderB"),
                Tuple.Create(@"D:\FileSyncTest\PairB\FolderC", @"D:\FileSyncTest\PairB\FolderD"),
                Tuple.Create(@"D:\FileSyncTest\PairC\FolderE", @"D:\FileSyncTest\PairC\FolderF"),
                Tuple.Create(@"D:\FileSyncTest\PairD\FolderG", @"D:\FileSyncTest\PairD\FolderH"),
                Tuple.Create(@"D:\FileSyncTest\PairE\FolderI", @"D:\FileSyncTest\PairE\FolderJ")
            };
        }

        private void InitializeWatchers()
        {
            watchers = new List<FileSystemWatcher>();
            foreach (var pair in folderPairs)
            {
                var watcher = new FileSystemWatcher(pair.Item1)
                {
                    Filter = "*.*",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true
                };
                // Only Created is handled, so renames and edits to existing files start no copy.
                // Each iteration captures its own pair.
                watcher.Created += (sender, e) => OnFileCreated(sender, e, pair.Item1, pair.Item2);
                watchers.Add(watcher);
            }
        }

        private void SyncAllFolders()
        {
            foreach (var pair in folderPairs)
            {
                SyncMissingFiles(pair.Item1, pair.Item2);
            }
        }

        private void SyncMissingFiles(string sourceFolder, string targetFolder)
        {
            // Searches every subdirectory, and GetTargetFilePath keeps each file's relative
            // layout.
            var files = Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                string targetFilePath = GetTargetFilePath(file, sourceFolder, targetFolder);
                // Checks only whether the target exists, so a target file with different contents
                // is left unchanged.
                if (!File.Exists(targetFilePath))
                {
                    SynchronizeFilesAsync(file, targetFilePath);
                }
            }
        }

        private bool IsFileInUse(Exception ex)
        {
            // For example, an HResult of 0x80070020 masked with 0xFFFF gives 0x20, which is 32.
            int errorCode = ex.HResult & 0xFFFF; // Lower 16 bits represent the Win32 error code
            return errorCode == 32 || errorCode == 33; // ERROR_SHARING_VIOLATION (32) or ERROR_LOCK_VIOLATION (33)
        }

        private async Task SynchronizeFilesWhenReadyAsync(string sourceFilePath, string targetFilePath, int maxRetries = 5, int delayMilliseconds = 500)
        {
            int retryCount = 0;

            // Each failed attempt waits delayMilliseconds before the next one. Any exception other
            // than a sharing or lock violation ends the loop with no copy.
            while (retryCount < maxRetries)
            {
                try
                {
                    // Attempt to copy the file
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                    await Task.Run(() => File.Copy(sourceFilePath, targetFilePath, true));
                    break; // Exit loop on success
                }
                catch (IOException ex) when (IsFileInUse(ex))
                {
                    // Retry if the file is in use
                    await Task.Delay(delayMilliseconds);
                    retryCount++;
                }
                catch
                {
                    // Exit on other exceptions
                    break;
                }
            }
        }

        private async void SynchronizeFilesAsync(string sourceFilePath, string targetFilePath)
        {

            // Five attempts with 20-second pauses, so the copy can be retried for up to about 100
            // seconds.
            await SynchronizeFilesWhenReadyAsync(sourceFilePath, targetFilePath, 5, 20000);
               
        }


        private void OnFileCreated(object sender, FileSystemEventArgs e, string sourceFolder, string targetFolder)
        {
            if (!isSyncing) return;

            string sourceFilePath = e.FullPath;
            string targetFilePath = GetTargetFilePath(sourceFilePath, sourceFolder, targetFolder);

            Task.Run(async () =>
            {
                int retryCount = 0;
                int maxRetries = 10; // Retry up to 10 times
                                     // Wait for the file to be completely saved

                while (retryCount < maxRetries)
                {
                    try
                    {
                        // Opening with FileShare.None succeeds only when no other handle is open,
                        // which is taken as a sign that the writer has finished.
                        using (FileStream fs = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            SynchronizeFilesAsync(sourceFilePath, targetFilePath);
                            break;
                        }
                    }
                    catch (IOException ex) when (IsFileInUse(ex))
                    {
                        // Ten attempts at 500 ms each give the writer about five seconds. If all
                        // ten fail, no copy is made.
                        await Task.Delay(500);
                        retryCount++;
                    }
                }
            });
        }

        private string GetTargetFilePath(string sourceFilePath, string sourceFolder, string targetFolder)
        {
            // For example, with source folder C:\S and file C:\S\sub\a.txt, Substring(5) skips the
            // separator and yields sub\a.txt, which maps to C:\T\sub\a.txt. This requires that the
            // folder has no trailing separator.
            string relativePath = sourceFilePath.Substring(sourceFolder.Length + 1);
            return Path.Combine(targetFolder, relativePath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new FileSyncService() };
            // Blocks while the Service Control Manager runs the service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
