/*
 * Tests WebFileUpdater's update checks against a TestServer. They cover merged module and
 * subsystem lists, hash and write-time comparison with the working folder, Removed entries and
 * encoded names, separate lists with a virtual sub path, failures, the encoded list format, the
 * compressed file URL and the version files. Working files all carry the same fixed write time, so
 * write-time comparisons come out the same on every run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TORREBEX.Tools;
using Xunit;

namespace TORREBEX.WPF.Update.Tests
{
    public class UpdateCheckTests
    {
        private static readonly DateTime Time = new DateTime(2020, 1, 2, 3, 4, 5);

        /// <summary>
        /// Runs the asynchronous check and returns the list that UpdateInfoReceived carried,
        /// failing after 20 seconds without the event.
        /// </summary>
        private static WebUpdateInfo CheckAsync(WebFileUpdater updater)
        {
            WebUpdateInfo received = null;
            var done = new ManualResetEvent(false);
            updater.UpdateInfoReceived += (s, e) => { received = e.UpdateInfo; done.Set(); };
            updater.GetUpdateFileListAsyn();
            Assert.True(done.WaitOne(20000));
            return received;
        }

        /// <summary>
        /// Takes name and content pairs and writes each file at the folder's top level.
        /// </summary>
        private static string WorkFolder(params string[] nameAndContent)
        {
            var work = TestServer.TempDir();
            for (int i = 0; i < nameAndContent.Length; i += 2)
            {
                var path = Path.Combine(work, nameAndContent[i]);
                File.WriteAllText(path, nameAndContent[i + 1]);
                // Set after writing, since writing stamps the current time.
                File.SetLastWriteTime(path, Time);
            }
            return work;
        }

        [Fact]
        public void ModuleListCheckReportsOnlyFilesThatDifferFromTheWorkingFolder()
        {
            using (var server = new TestServer())
            {
                var work = WorkFolder("a.dll", "old a", "same.dll", "same");
                // The module names are trimmed, so " ModA " with its newline still finds
                // ModA\filelist.xml.
                server.Write("modulelist.xml", "<modules><module>\n ModA </module><module>ModB</module></modules>");
                server.WriteList("ModA\\filelist.xml", TestServer.Entry(0, "a.dll", "new a"), TestServer.Entry(1, "same.dll", "same"));
                server.WriteList("ModB\\filelist.xml", TestServer.Entry(0, "b.dll", "b", "bin\\", ".\\bin"));

                var updater = new WebFileUpdater { ServerAddr = server.Url, WorkingPath = work };
                var info = CheckAsync(updater);

                // same.dll matches the working copy and drops out. The module name goes into
                // SubPath, so a root entry of ModA gets .\ModA\ and ModB's .\bin entry gets
                // .\ModB\bin.
                Assert.Equal(new[] { "a.dll", "b.dll" }, info.Files.Select(f => f.FileName));
                Assert.Equal(new[] { ".\\ModA\\", ".\\ModB\\bin" }, info.Files.Select(f => f.SubPath));
                Assert.True(updater.NeedUpdate);
                // Reading a module list is expected to switch the version's UpdateMode to module
                // mode.
                Assert.Equal(FileUpdateMode.模块更新模式, updater.FileVersion.UpdateMode);
            }
        }

        [Fact]
        public void SubSystemListCheckComparesLastWriteTimes()
        {
            using (var server = new TestServer())
            {
                var work = WorkFolder("same.dll", "same", "changed.dll", "changed");
                var same = TestServer.Entry(0, "same.dll", "other bytes, same time");
                same.LastWriteTime = Time;
                var changed = TestServer.Entry(1, "changed.dll", "changed", "", ".\\bin");
                changed.LastWriteTime = Time.AddHours(1);
                // Here each module element names a list file itself rather than a module folder.
                server.Write("subsystemlist.xml", "<modules><module>SysA/list.xml</module></modules>");
                server.WriteList("SysA\\list.xml", same, changed);

                // With quick comparison only write times count: same.dll has other bytes but the
                // same time and drops out, while changed.dll is an hour later and stays, its .\bin
                // sub path given back as \bin.
                var info = CheckAsync(new WebFileUpdater { ServerAddr = server.Url, WorkingPath = work, IsMergeFileList = true, IsQuickComparison = true });

                Assert.Equal("changed.dll", info.Files.Single().FileName);
                Assert.Equal("\\bin", info.Files.Single().SubPath);
            }
        }

        [Theory]
        [InlineData("MD5")]
        [InlineData("SM3")]
        public void HashComparisonKeepsOnlyChangedFiles(string algorithm)
        {
            using (var server = new TestServer())
            {
                var files = new[] { TestServer.Entry(0, "changed.dll", "new"), TestServer.Entry(1, "same.dll", "same"), TestServer.Entry(2, "added.dll", "added") };
                foreach (var f in files)
                {
                    // Only the hash of the algorithm named in the list is left, so the comparison
                    // must use that one.
                    if (algorithm == "SM3") f.FileMd5 = null; else f.FileSm3 = null;
                }
                server.WriteList("filelist.xml", algorithm, files);
                var updater = new WebFileUpdater { WorkingPath = WorkFolder("changed.dll", "old", "same.dll", "same") };

                var info = updater.GetUpdateFileList(server.Url + "filelist.xml");

                // same.dll drops out; added.dll has no working copy and is kept, in list order.
                Assert.Equal(new[] { "changed.dll", "added.dll" }, info.Files.Select(f => f.FileName));
            }
        }

        [Fact]
        public void RemovedEntryStaysOnlyWhileItsFileExistsAndPrivateNamesAreDecoded()
        {
            using (var server = new TestServer())
            {
                var gone = TestServer.Entry(0, UpdateCodeHelper.StrToUnicode("gone.dll"), "");
                var old = TestServer.Entry(1, UpdateCodeHelper.StrToUnicode("old.dll"), "");
                // A Removed entry is kept only while its file exists locally: gone.dll has none,
                // old.dll has one.
                gone.Status = old.Status = FileStatus.Removed;
                server.WriteList("filelist.xml", gone, old, TestServer.Entry(2, UpdateCodeHelper.StrToUnicode("新 文件.dll"), "n"));
                var updater = new WebFileUpdater { WorkingPath = WorkFolder("old.dll", "old") };

                var info = updater.GetUpdateFileList(server.Url + "filelist.xml", isUsePrivateCode: true);

                // Names come back decoded, including one with non-ASCII letters and a space.
                Assert.Equal(new[] { "old.dll", "新 文件.dll" }, info.Files.Select(f => f.FileName));
            }
        }

        [Fact]
        public void QuickComparisonKeepsFilesWhoseWriteTimeDiffers()
        {
            using (var server = new TestServer())
            {
                var same = TestServer.Entry(0, "same.dll", "other");
                same.LastWriteTime = Time;
                var changed = TestServer.Entry(1, "changed.dll", "changed");
                // One second of difference is enough to keep the file.
                changed.LastWriteTime = Time.AddSeconds(1);
                server.WriteList("filelist.xml", same, changed);
                var updater = new WebFileUpdater { WorkingPath = WorkFolder("same.dll", "same", "changed.dll", "changed") };

                var info = updater.GetUpdateFileList(server.Url + "filelist.xml", isQuickComparison: true);

                Assert.Equal("changed.dll", info.Files.Single().FileName);
            }
        }

        [Fact]
        public void SeparateListGetsItsVirtualSubPathAndShiftedIds()
        {
            using (var server = new TestServer())
            {
                server.WriteList("virtual\\v1\\filelist.xml", TestServer.Entry(0, "v.dll", "v", "", ".\\bin"));
                var updater = new WebFileUpdater { WorkingPath = WorkFolder() };

                // The list sits under virtual\v1, so entry 0 with sub path .\bin comes back as
                // .\virtual\v1\bin and with id 5.
                var file = updater.GetUpdateFileList(server.Url + "virtual/v1/filelist.xml", false, false, true, "v1", 5).Files.Single();

                Assert.Equal(".\\virtual\\v1\\bin", file.SubPath);
                Assert.Equal(5, file.FileId);
            }
        }

        [Fact]
        public void ListFromAServerThatDoesNotAnswerIsNullAndABrokenListIsEmpty()
        {
            using (var server = new TestServer())
            {
                server.Write("filelist.xml", "<fileinfos><file filename=");
                var updater = new WebFileUpdater { WorkingPath = WorkFolder() };

                // No answer gives null, while a list that doesn't parse gives an empty list, so
                // callers can tell the two apart.
                Assert.Null(updater.GetUpdateFileList(TestServer.ClosedUrl() + "filelist.xml"));
                Assert.Empty(updater.GetUpdateFileList(server.Url + "filelist.xml").Files);
            }
        }

        [Fact]
        public void EncodedListReadsBackAsTheSameList()
        {
            var info = new WebUpdateInfo { DigestAlgorithm = "SM3" };
            info.Files.AddRange(Enumerable.Range(0, 50).Select(i => TestServer.Entry(i, i + ".dll", "a", "bin\\", ".\\bin")));

            // Fifty entries round-trip through the encoded form with the same names, order and
            // digest algorithm.
            var xml = WebFileUpdater.EncodeFlieList(info);
            var read = new WebFileUpdater().GetUpdateInfo(xml);

            Assert.DoesNotContain('\0', xml); // a NUL is not allowed anywhere in XML text
            Assert.Equal("SM3", read.DigestAlgorithm);
            Assert.Equal(info.Files.Select(f => f.FileName), read.Files.Select(f => f.FileName));
        }

        [Fact]
        public void CompressedFileUrlKeepsTheEncodedName()
        {
            var updater = new WebFileUpdater { ServerAddr = "http://localhost/upd/", IsUsePrivateCode = true };
            var file = new WebUpdateFileInfo { FileName = "a.dll", SubPath = ".\\bin", Compressed = true };

            // The encoded sub path and name are joined by a slash, escaped as one piece and put
            // after ServerAddr.
            var expected = "http://localhost/upd/" + Uri.EscapeDataString(UpdateCodeHelper.StrToUnicode(".\\bin") + "/" + UpdateCodeHelper.StrToUnicode("a.dll") + ".a5bd49ae.zip");
            Assert.Equal(new Uri(expected), updater.CombineUrl(file));
        }

        [Fact]
        public void VersionsFromTheServerAndTheLocalDesFile()
        {
            using (var server = new TestServer())
            {
                server.Write("fileversion.xml", new FileVersion { UpdateMode = FileUpdateMode.服务程序更新模式, CurrentVersion = "2.0" }.Serialize());
                server.Write("v3\\fileversion.xml", new FileVersion { CurrentVersion = "3.0" }.Serialize());
                var updater = new WebFileUpdater { ServerAddr = server.Url };

                // The root version also becomes updater.FileVersion, whose UpdateMode is checked
                // next.
                Assert.Equal("2.0", updater.GetUpdateFileVersion().CurrentVersion);
                Assert.Equal(FileUpdateMode.服务程序更新模式, updater.FileVersion.UpdateMode);
                Assert.Equal("3.0", updater.GetUpdateFileVersionByPath("v3").CurrentVersion);
                // A missing version file still gives an object, only with a null CurrentVersion.
                Assert.Null(updater.GetUpdateFileVersionByPath("none").CurrentVersion);

                var local = Path.Combine(TestServer.TempDir(), "fileversion.xml");
                var plain = Encoding.UTF8.GetBytes(new FileVersion { CurrentVersion = "1.5" }.Serialize());
                // The local version file is the Base64 of DES ciphertext made with
                // DESCryptoService.Key as both key and IV; plain XML in the same file reads as
                // null.
                using (var des = new DESCryptoServiceProvider { Key = DESCryptoService.Key, IV = DESCryptoService.Key })
                {
                    File.WriteAllText(local, Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)));
                }
                Assert.Equal("1.5", updater.GetLocalFileVersion(local).CurrentVersion);
                File.WriteAllBytes(local, plain);
                Assert.Null(updater.GetLocalFileVersion(local));
            }
        }
    }
}
