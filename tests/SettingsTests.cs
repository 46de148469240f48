/*
 * Checks the configuration readers and the thread manager: the typed
 * AppconfigManager.GetAppSetting overloads and the XPath-based GetConfig read keys from the test
 * host's config, and ThreadManager.QueueUserWorkItem must run every queued job exactly once.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace TORREBEX.WPF.Update.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AppSettingsFallBackToTheirDefaults()
        {
            Assert.Equal("abc", AppconfigManager.GetAppSetting("text", "d"));
            // An empty value falls back to the default, just as a missing key does.
            Assert.Equal("d", AppconfigManager.GetAppSetting("empty", "d"));
            Assert.Equal("d", AppconfigManager.GetAppSetting("missing", "d"));
            Assert.True(AppconfigManager.GetAppSetting("flag", false));
            Assert.False(AppconfigManager.GetAppSetting("flagUpper", true));
            Assert.True(AppconfigManager.GetAppSetting("missing", true));
            Assert.Equal(42, AppconfigManager.GetAppSetting("number", 0));
            // A value that doesn't parse as an int yields the given default.
            Assert.Equal(7, AppconfigManager.GetAppSetting("notNumber", 7));
            Assert.Equal(5, AppconfigManager.GetAppSetting("missing", 5));
        }

        [Fact]
        public void GetConfigReadsAnAttributeOfTheProgramsConfig()
        {
            Assert.Equal("TORREBEX.UpdateManager.exe", AppconfigManager.GetConfig("/configuration/appSettings/add[@key='manager']", "value", "none"));
            Assert.Equal("none", AppconfigManager.GetConfig("/configuration/missing", "value", "none"));
            // The attribute holds a file name, so asking for an int gives back the default 3.
            Assert.Equal(3, AppconfigManager.GetConfig("/configuration/appSettings/add[@key='manager']", "value", 3));
        }

        [Fact]
        public void ThreadManagerRunsMoreJobsThanThreadsEachOnce()
        {
            var runs = new int[25];
            var done = new CountdownEvent(runs.Length);
            for (int i = 0; i < runs.Length; i++)
            {
                // Each job bumps its own slot and sleeps 20 ms, so the 25 jobs overlap, and a slot
                // above 1 would show a job that ran twice.
                Assert.True(ThreadManager.QueueUserWorkItem(o => { Interlocked.Increment(ref runs[(int)o]); Thread.Sleep(20); done.Signal(); }, i, 10000));
            }
            Assert.True(done.Wait(30000));
            Assert.True(runs.All(r => r == 1));
        }
    }
}
