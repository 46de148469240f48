using System.IO;
using System.Linq;
using System.Threading;
using TORREBEX.Tools;
using Xunit;

namespace TORREBEX.WPF.Update.Tests
{
    public class UpdateCheckTests
    {
        private static WebUpdateInfo CheckAsync(WebFileUpdater updater)
        {
            WebUpdateInfo received = null;
            var done = new ManualResetEvent(false);
            updater.UpdateInfoReceived += (s, e) => { received = e.UpdateInfo; done.Set(); };
            updater.GetUpdateFileListAsyn();
            Assert.True(done.WaitOne(20000));
            return received;
        }

        [Fact]
        public void ModuleListCheckReportsOnlyFilesThatDifferFromTheWorkingFolder()
        {
            using (var server = new TestServer())
            {
                var work = TestServer.TempDir();
                File.WriteAllText(Path.Combine(work, "a.dll"), "old a");
                File.WriteAllText(Path.Combine(work, "same.dll"), "same");
                server.Write("modulelist.xml", "<modules><module>\n ModA </module><module>ModB</module></modules>");
                server.WriteList("ModA\\filelist.xml", TestServer.Entry(0, "a.dll", "new a"), TestServer.Entry(1, "same.dll", "same"));
                server.WriteList("ModB\\filelist.xml", TestServer.Entry(0, "b.dll", "b", "bin\\", ".\\bin"));
                server.Write("ModA\\a.dll", "new a");
                server.Write("ModB\\bin\\b.dll", "b");

                var info = CheckAsync(new WebFileUpdater { ServerAddr = server.Url, WorkingPath = work });

                Assert.Equal(new[] { "a.dll", "b.dll" }, info.Files.Select(f => f.FileName));
                Assert.Equal(new[] { ".\\ModA\\", ".\\ModB\\bin" }, info.Files.Select(f => f.SubPath));
            }
        }
    }
}
