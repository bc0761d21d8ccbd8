/*
 * Tests the INI reader against a temporary file, and checks the error text that log-in and upload
 * give when nothing listens on the chosen port. Test parallelization is turned off for the whole
 * assembly because these tests and JobTests all write the same static ClientCommon fields and use
 * the same Login.Instance.
 */
using System.IO;
using sydenor.printhub.notify;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sydenor.printhub.notify.Tests
{
    public class ClientSettingsTests
    {
        [Fact]
        public void ReadIniDataFindsTheKeyOfItsSectionElseGivesTheDefault()
        {
            string ini = Path.GetTempFileName();
            File.WriteAllLines(ini, new[] { "[Other]", "GetJobList=/wrong", "[Config]", " GetJobList = /jobs ", "Empty=" });

            Assert.Equal("/jobs", ClientCommon.ReadIniData("GetJobList", "/default", ini, "Config"));
            Assert.Equal("", ClientCommon.ReadIniData("Empty", "/default", ini, "Config"));
            Assert.Equal("/default", ClientCommon.ReadIniData("DeleteJob", "/default", ini, "Config"));
            Assert.Equal("/default", ClientCommon.ReadIniData("GetJobList", "/default", ini, "Missing"));
            File.Delete(ini);
            // With the file deleted, the same lookup that found "/jobs" now gives the default.
            Assert.Equal("/default", ClientCommon.ReadIniData("GetJobList", "/default", ini, "Config"));
        }

        [Fact]
        public void ConnectServerAndPostFileFailWhenNothingListens()
        {
            // FreePort returns a port that was bound and released a moment earlier, so nothing
            // listens there and the connection attempt is refused.
            ClientCommon.host = "127.0.0.1:" + JobTests.FreePort();
            ClientCommon.mode = "1";

            Assert.False(Login.Instance.connectServer());
            Assert.Equal("The server can't be connected!", Login.Instance.errMsg);
            Assert.Equal("The server can't be connected!", Login.Instance.PostFile("job.ps", "{}"));
        }
    }
}
