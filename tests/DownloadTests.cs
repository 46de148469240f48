/*
 * Two tests drive WebFileUpdater's file handling against a TestServer and temporary folders. The
 * first seeds the server with encoded names, the download folder with a complete old file, a
 * partial .download file and a stray file, and the working folder with a file the list marks
 * Removed. It then runs the multi-thread download from SetMultUpFile and checks each entry's
 * messages and bytes. WriteFileText then writes the manifests and tidies the folder, and
 * DeleteWaitFiles removes the dropped file. The second test checks that RestoreFiles swaps renamed
 * copies back only for entries inside the working folder.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using TORREBEX.Tools;
using Xunit;

namespace TORREBEX.WPF.Update.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void MultiThreadDownloadLandsServerBytesResumesAndWritesTheManifests()
        {
            using (var server = new TestServer())
            {
                // Private-code names on the server; a file in the root folder has no folder part.
                server.Write(UpdateCodeHelper.StrToUnicode(".\\bin") + "\\" + UpdateCodeHelper.StrToUnicode("a.dll"), "plain file");
                // A compressed entry is fetched under its encoded name plus the fixed package
                // suffix that CombineUrl appends.
                server.Write(UpdateCodeHelper.StrToUnicode("c.dll") + ".a5bd49ae.zip", "package bytes");
                server.Write(UpdateCodeHelper.StrToUnicode("r.dll"), "0123456789");
                var download = TestServer.TempDir();
                Directory.CreateDirectory(Path.Combine(download, "bin"));
                File.WriteAllText(Path.Combine(download, "bin", "a.dll"), "old complete file");
                // Resume case: four bytes are already local, and the expected result ABCD456789
                // shows that only 456789, from byte 4 on, is taken from the server; the .download
                // file is gone afterwards.
                File.WriteAllText(Path.Combine(download, "r.dll.download"), "ABCD");
                File.WriteAllText(Path.Combine(download, "stray.txt"), "left over");
                var work = TestServer.TempDir();
                File.WriteAllText(Path.Combine(work, "gone.dll"), "removed on the server");
                var removed = TestServer.Entry(5, "gone.dll", "");
                removed.Status = FileStatus.Removed;
                var compressed = TestServer.Entry(1, "c.dll", "c");
                compressed.Compressed = true;
                // Entry 3 is absent on the server and should end in Error; entry 4's FilePath
                // climbs two folders up and should produce no message at all; entry 5 is Removed
                // and shows up only in progress.
                var updater = new WebFileUpdater
                {
                    ServerAddr = server.Url, DownloadPath = download + "\\", WorkingPath = work, IsUsePrivateCode = true,
                    FileVersion = new FileVersion { CurrentVersion = "3.0" },
                    UpdateInfo = new WebUpdateInfo
                    {
                        Files =
                        {
                            TestServer.Entry(0, "a.dll", "a", "bin\\", ".\\bin"), compressed, TestServer.Entry(2, "r.dll", "r"),
                            TestServer.Entry(3, "missing.dll", "m"), TestServer.Entry(4, "evil.dll", "e", "..\\..\\", ".\\"), removed
                        }
                    }
                };
                var messages = new ConcurrentQueue<DownMsg>();
                var progress = new ConcurrentQueue<ProgressChangedEventArgs>();
                updater.ProgressChanged += (s, e) => progress.Enqueue(e);
                var df = updater.SetMultUpFile();
                df.doSendMsg += messages.Enqueue;
                df.StartDown(3);
                // Only ids 0 to 3 ever send End or Error, so the wait is for exactly four such
                // messages, for up to 20 seconds.
                Assert.True(SpinWait.SpinUntil(() => messages.Count(m => m.Tag == DownStatus.End || m.Tag == DownStatus.Error) == 4, 20000));

                foreach (var id in new[] { 0, 1, 2 })
                {
                    // Each successful entry's first queued message is expected to be Start and its
                    // last End.
                    var own = messages.Where(m => m.Id == id).ToList();
                    Assert.Equal(DownStatus.Start, own.First().Tag);
                    Assert.Equal(DownStatus.End, own.Last().Tag);
                }
                Assert.Equal(DownStatus.Error, messages.Last(m => m.Id == 3).Tag);
                Assert.DoesNotContain(messages, m => m.Id == 4 || m.Id == 5);
                Assert.Contains(progress, e => e.CurrentFileId == 5 && e.OneFileProcess == 100);
                Assert.Equal("plain file", File.ReadAllText(Path.Combine(download, "bin", "a.dll")));
                Assert.Equal("package bytes", File.ReadAllText(Path.Combine(download, "c.dll.a5bd49ae.zip")));
                Assert.Equal("ABCD456789", File.ReadAllText(Path.Combine(download, "r.dll")));
                Assert.False(File.Exists(Path.Combine(download, "r.dll.download")));

                // Afterwards filelist.xml must read back with every entry in the same order, and
                // the package and stray.txt must be gone while bin\a.dll stays.
                updater.WriteFileText(100);

                var list = updater.GetUpdateInfo(File.ReadAllText(Path.Combine(download, "filelist.xml")));
                Assert.Equal(updater.UpdateInfo.Files.Select(f => f.FileName), list.Files.Select(f => f.FileName));
                Assert.Equal("3.0", FileVersion.Deserialize(File.ReadAllText(Path.Combine(download, "fileversion.xml"))).CurrentVersion);
                Assert.False(File.Exists(Path.Combine(download, "c.dll.a5bd49ae.zip")));
                Assert.False(File.Exists(Path.Combine(download, "stray.txt")));
                Assert.True(File.Exists(Path.Combine(download, "bin", "a.dll")));

                // DeleteWaitFiles works on the working folder, where the Removed entry's file is
                // expected to be deleted.
                updater.DeleteWaitFiles();
                Assert.False(File.Exists(Path.Combine(work, "gone.dll")));
            }
        }

        [Fact]
        public void RestoreFilesPutsBackRenamedWorkingFilesInsideTheWorkingFolderOnly()
        {
            // out.dll sits in the parent of the working folder and is reached through FilePath
            // ..\, so RestoreFiles must leave it alone.
            var root = TestServer.TempDir();
            var work = Path.Combine(root, "work");
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "a.dll"), "new");
            File.WriteAllText(Path.Combine(work, "a.dll.C#UCF_TEMP"), "old");
            File.WriteAllText(Path.Combine(root, "out.dll"), "new");
            File.WriteAllText(Path.Combine(root, "out.dll.C#UCF_TEMP"), "old");
            var updater = new WebFileUpdater
            {
                WorkingPath = work,
                UpdateInfo = new WebUpdateInfo { Files = { new WebUpdateFileInfo { FileName = "a.dll" }, new WebUpdateFileInfo { FileName = "out.dll", FilePath = "..\\" } } }
            };

            // Expected: a.dll regains its .C#UCF_TEMP contents, and the replaced new copy is kept
            // as .C#rollback_temp.
            updater.RestoreFiles();

            Assert.Equal("old", File.ReadAllText(Path.Combine(work, "a.dll")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(work, "a.dll.C#rollback_temp")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "out.dll")));
        }
    }
}
