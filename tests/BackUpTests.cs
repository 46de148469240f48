using System;
using System.IO;
using System.Linq;
using System.Threading;
using TORREBEX.Tools;
using Xunit;

namespace TORREBEX.WPF.Update.Tests
{
    public class BackUpTests
    {
        // The path BackUpHelper reads; under the test host the base folder has no trailing separator.
        private static readonly string ConfigFile = AppDomain.CurrentDomain.BaseDirectory + "TORREBEX.WPF.UpdateManager.exe.config";

        /// <summary>Runs a backup with the given backupMode in the program's config; returns the backed-up files, or null when no BackEndEvent came; more than one BackEndEvent, or GetBackResult true before the backup is complete, fails.</summary>
        private static string[] BackUp(int mode, WebFileUpdater updater)
        {
            var original = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
            var backupName = "backup-" + Guid.NewGuid().ToString("N");
            var backupFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, backupName);
            var raised = new ManualResetEvent(false);
            int raisedCount = 0;
            EventHandler<EventArgs> handler = (s, e) => { Interlocked.Increment(ref raisedCount); raised.Set(); };
            BackUpHelper.BackEndEvent += handler;
            try
            {
                File.WriteAllText(ConfigFile, "<configuration><!-- 备份 --><appSettings><add key=\"backupMode\" value=\"" + mode + "\" /><add key=\"backupPath\" value=\"" + backupName + "\" /></appSettings></configuration>");
                BackUpHelper.BackUp(updater);
                bool over = BackUpHelper.GetBackResult(); // UpdateWindow.UpdateDone closes at once only when true
                // The files already backed up once GetBackResult has answered; the worker may finish at any time.
                int copiedWhenAsked = Directory.Exists(backupFolder) ? Directory.GetFiles(backupFolder, "*", SearchOption.AllDirectories).Length : 0;
                if (!raised.WaitOne(mode == 0 ? 0 : 20000))
                {
                    Assert.True(over);
                    Assert.False(Directory.Exists(backupFolder));
                    return null;
                }
                Assert.True(BackUpHelper.GetBackResult());
                Thread.Sleep(500);
                Assert.Equal(1, raisedCount); // UpdateWindow.BackClose runs once per event
                var root = BackUpHelper.BackUpPath + Path.DirectorySeparatorChar;
                var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length)).OrderBy(f => f).ToArray();
                // GetBackResult is never true while the backup is unfinished.
                if (over)
                    Assert.Equal(files.Length, copiedWhenAsked);
                return files;
            }
            finally
            {
                BackUpHelper.BackEndEvent -= handler;
                if (original == null) File.Delete(ConfigFile); else File.WriteAllText(ConfigFile, original);
                if (Directory.Exists(backupFolder))
                    Directory.Delete(backupFolder, true);
            }
        }

        private static WebFileUpdater Updater()
        {
            var work = TestServer.TempDir();
            foreach (var name in new[] { "a.dll", "sub\\b.dll", "c.dll", "x.pdb", "d.dll.C#UCF_TEMP", "Log\\today.log", "LICENSE", "data.dat" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, name)));
                File.WriteAllText(Path.Combine(work, name), name);
            }
            return new WebFileUpdater
            {
                WorkingPath = work, DownloadPath = TestServer.TempDir(), IsQuickComparison = true,
                UpdateInfo = new WebUpdateInfo { Files = { new WebUpdateFileInfo { FileName = "a.dll" }, new WebUpdateFileInfo { FileName = "b.dll", FilePath = "sub\\" } } }
            };
        }

        [Fact]
        public void FullBackUpCopiesTheWorkingFolderWithoutLogPdbAndTempFiles()
        {
            Assert.Equal(new[] { "a.dll", "c.dll", "data.dat", "LICENSE", Path.Combine("sub", "b.dll") }, BackUp(1, Updater()));
        }

        [Fact]
        public void IncrementBackUpCopiesOnlyTheListedFilesInTheirFolders()
        {
            Assert.Equal(new[] { "a.dll", Path.Combine("sub", "b.dll") }, BackUp(2, Updater()));
        }

        [Fact]
        public void NoBackUpWhenTheModeIsNone()
        {
            Assert.Null(BackUp(0, Updater()));
        }
    }
}
