/*
 * Builds an ini whose [fileupdate] section points Updater at a served folder, a scanned working
 * folder and a save folder. NeedUpdate is expected to be true while a.dll differs between the two
 * folders and false once both hold the same text, and a missing ini makes the constructor throw
 * T2CommunicationException.
 */
using System.IO;
using TORREBEX.Communication;
using Xunit;

namespace TORREBEX.WPF.Update.Tests
{
    public class T2UpdaterTests
    {
        [Fact]
        public void NeedUpdateFollowsWhetherTheServedFolderDiffers()
        {
            var served = TestServer.TempDir();
            var work = TestServer.TempDir();
            File.WriteAllText(Path.Combine(served, "a.dll"), "new");
            File.WriteAllText(Path.Combine(work, "a.dll"), "old");
            var ini = Path.Combine(TestServer.TempDir(), "t2.ini");
            File.WriteAllText(ini, "[fileupdate]\nserverpath=" + served + "\nscanpath=" + work + "\nsavepath=" + TestServer.TempDir() + "\nfilterdir=\n");

            using (var updater = new Updater(ini))
                Assert.True(updater.NeedUpdate());
            File.WriteAllText(Path.Combine(work, "a.dll"), "new");
            using (var updater = new Updater(ini))
                Assert.False(updater.NeedUpdate());
            Assert.Throws<T2CommunicationException>(() => new Updater(ini + ".missing"));
        }
    }
}
