using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PrintServerStub;
using Xunit;

namespace sydenor.printhub.notify.Tests
{
    /// <summary>
    /// Each job of the library as a program calls it, against the stand-in print server in process.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "printhub-" + Guid.NewGuid().ToString("N"));
        private readonly PrintServer server;

        public JobTests()
        {
            Directory.CreateDirectory(dir);
            string accounts = Path.Combine(dir, "accounts.txt");
            // Each line holds a kind, a key and a value. The domain account is keyed by this
            // machine's domain and user name, the pair the domain-user log-in is expected to send.
            // The second admin password contains &, + and #.
            File.WriteAllLines(accounts, new[]
            {
                "user alice alice123", "admin admin admin123", "admin root p&ss+1#", "mac 00-1A-2B-3C-4D-5E bob", "ip 127.0.0.1 carol",
                "domain " + Environment.UserDomainName + "\\" + Environment.UserName + " dave",
            });
            int port = FreePort();
            server = new PrintServer(port, accounts, dir);
            server.Start();
            ClientCommon.sConfigFile = Path.Combine(dir, "config.ini");
            // The client setup URL sits under [Config], the section that the INI test also reads.
            File.WriteAllLines(ClientCommon.sConfigFile, new[] { "[Config]", "ClientSetupUrl=http://127.0.0.1:" + port + "/printcloud/printservice/clientsetup" });
            ClientCommon.host = "127.0.0.1:" + port;
            ClientCommon.mode = "0";
            ClientCommon.userName = "alice";
            ClientCommon.password = ClientCommon.AesEncrypt("alice123");
            ClientCommon.mac = "00-1A-2B-3C-4D-5E";
            ClientCommon.defaultPrinter = "printer1";
            // Clearing these two fields undoes the shared-folder test's settings, so uploads in
            // other tests carry the file bytes again.
            ClientCommon.portShared = null;
            ClientCommon.DocRootPath = null;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        internal static int FreePort()
        {
            // Binding to port 0 lets the operating system choose a free port. The port number is
            // read and the listener released so that the server can bind to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string WriteFile(string name, string text)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void InitClientSettingChecksTheAdmin()
        {
            ConnectService service = new ConnectService();
            Assert.True(service.InitClientSetting("admin", "admin123", "00-1A-2B-3C-4D-5E"));
            Assert.Contains("00-1A-2B-3C-4D-5E", server.SetupClients);

            Assert.False(service.InitClientSetting("admin", "wrong", "00-1A-2B-3C-4D-5E"));
            // A refused setup gives this Chinese text rather than the server's English err, unlike
            // a refused log-in, which passes the server's text through.
            Assert.Equal("用户名或密码错误", service.GetErrorInfo());
            // This password contains &, + and #, which would break a query string if sent
            // unescaped. Success therefore shows the request carries them intact.
            Assert.True(service.InitClientSetting("root", "p&ss+1#", "00-1A-2B-3C-4D-5E"));
        }

        /// <summary>
        /// Each mode matches one account kind in the accounts file: 0 checks the password, 1 the
        /// MAC, 2 the loopback IP the request comes from, and 3 the domain user.
        /// </summary>
        [Theory]
        [InlineData("0", "alice")]
        [InlineData("1", "bob")]
        [InlineData("2", "carol")]
        [InlineData("3", "dave")]
        public void ConnectServerLogsInByEachMode(string mode, string user)
        {
            ClientCommon.mode = mode;
            Login.Instance.setListenPort(4567);

            Assert.True(Login.Instance.connectServer());
            Assert.Equal(user, Login.Instance.getUserId());
            Session session = server.Sessions[Login.Instance.strToken];
            Assert.Equal(user, session.User);
            // The server stores the listen port as the string "4567" and isfrommessage as "True",
            // both sent with the log-in.
            Assert.Equal("4567", session.ListenPort);
            Assert.Equal("True", session.IsFromMessage);
        }

        [Fact]
        public void ConnectServerWithAWrongPasswordGivesTheServersError()
        {
            ClientCommon.password = ClientCommon.AesEncrypt("wrong");

            Assert.False(Login.Instance.connectServer());
            Assert.Equal("Unknown user or wrong password", Login.Instance.errMsg);
        }

        [Fact]
        public void PostedFilesAreListedWithTheirPrintProperties()
        {
            Assert.True(Login.Instance.connectServer());
            Assert.Null(Login.Instance.PostFile(WriteFile("color.ps", "%!PS color"),
                "{\"pagecount\":\"3\",\"duplex\":\"TwoSided\",\"color\":\"Color\",\"pagesize\":\"A4\"}"));
            Assert.Null(Login.Instance.PostFile(WriteFile("gray.ps", "%!PS gray"),
                "{\"pagecount\":\"1\",\"duplex\":\"OneSided\",\"color\":\"Grayscale\",\"pagesize\":\"A3\"}"));

            List<JobInfoModel> jobs = Login.Instance.getJobs();
            Assert.Equal(2, jobs.Count);
            // The server's TwoSided and Color become 双面 and 彩色, its OneSided and Grayscale become
            // 单面 and 黑白, and the page count "3" becomes the integer 3.
            Assert.Equal(new object[] { "color.ps", 3, "双面", "彩色", "A4" },
                new object[] { jobs[0].Name, jobs[0].PageCount, jobs[0].SimpleDuplexType, jobs[0].ColorType, jobs[0].PageSize });
            Assert.Equal(new object[] { "gray.ps", 1, "单面", "黑白", "A3" },
                new object[] { jobs[1].Name, jobs[1].PageCount, jobs[1].SimpleDuplexType, jobs[1].ColorType, jobs[1].PageSize });
            // The server sends UTC milliseconds since 1970, and this check compares against local
            // time within one minute. It passes only if the client converts to local time or the
            // machine's offset is under a minute.
            Assert.InRange(jobs[0].CreateTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal("%!PS color", System.Text.Encoding.ASCII.GetString(server.Jobs[0].Data));
        }

        [Fact]
        public void SharedFolderHandsTheFileOverByPathAndJobCompletedEndsTheJob()
        {
            // In shared-folder mode the file must be moved into DocRootPath and not uploaded. The
            // server job has no bytes, only a path under that folder, and the original file is
            // gone.
            ClientCommon.portShared = "true";
            ClientCommon.DocRootPath = Path.Combine(dir, "shared");
            string file = WriteFile("shared.ps", "%!PS shared");
            Assert.True(Login.Instance.connectServer());

            Assert.Null(Login.Instance.PostFile(file, "{}"));
            Assert.False(File.Exists(file));
            PrintJob job = Assert.Single(server.Jobs);
            Assert.Null(job.Data);
            Assert.StartsWith(ClientCommon.DocRootPath, job.DocPath);
            Assert.Equal("%!PS shared", File.ReadAllText(Assert.Single(Directory.GetFiles(ClientCommon.DocRootPath))));

            // jobCompleted sends the job's name and path. The server removes the job whose path
            // matches, so the listing comes back empty.
            Login.Instance.jobCompleted(job.Name, job.DocPath);
            Assert.Empty(Login.Instance.getJobs());
        }

        [Fact]
        public void PostMesgNeedsAKnownToken()
        {
            Assert.True(Login.Instance.connectServer());
            ConnectService service = new ConnectService();

            // PostMesg with a valid token creates a job whose page count comes from the properties
            // JSON. An unknown token makes it return false, with the server's err as the error.
            Assert.True(service.PostMesg(Login.Instance.strToken, "{\"pagecount\":\"2\"}", ClientCommon.host, "printer1"));
            Assert.Equal("2", Assert.Single(server.Jobs).PageCount);
            Assert.False(service.PostMesg("unknown", "{}", ClientCommon.host, "printer1"));
            Assert.Equal("Unknown token, log in again", service.GetErrorInfo());
        }

        [Fact]
        public void JobsAreListedAndDeletedAfterTheTokenIsDropped()
        {
            Assert.True(Login.Instance.connectServer());
            foreach (string name in new[] { "a.ps", "b.ps", "c.ps" })
            {
                Assert.Null(Login.Instance.PostFile(WriteFile(name, name), "{}"));
            }
            // After exit the server has dropped the token, yet the test expects getJobs to succeed
            // with a new token. The jobs survive because they belong to the user and not to the
            // token.
            string firstToken = Login.Instance.strToken;
            Login.Instance.exit();
            Assert.False(server.Sessions.ContainsKey(firstToken));

            List<JobInfoModel> jobs = Login.Instance.getJobs();
            Assert.Equal(3, jobs.Count);
            Assert.NotEqual(firstToken, Login.Instance.strToken);

            Login.Instance.exit();
            // Job ids are sent comma-separated: removing the first and third of a.ps, b.ps and
            // c.ps leaves b.ps.
            Login.Instance.deleteJobs(jobs[0].Id + "," + jobs[2].Id);
            Assert.Equal("b.ps", Assert.Single(Login.Instance.getJobs()).Name);

            // The appended line falls under [Config], the file's last section. It points the job
            // list at /missing, which the server answers with 404, and getJobs then gives null.
            File.AppendAllText(ClientCommon.sConfigFile, "GetJobList=/missing\n");
            Assert.Null(Login.Instance.getJobs());
        }

        [Fact]
        public void SendShareMessageReachesTheServerForTheUser()
        {
            // Mode 1 logs in through the MAC-bound account, so the message is kept under that
            // account's user.
            ClientCommon.mode = "1";
            Assert.True(Login.Instance.connectServer());

            Login.Instance.sendShareMessage("shared with carol");
            Assert.Equal(new KeyValuePair<string, string>("bob", "shared with carol"), Assert.Single(server.Messages));
        }

        [Fact]
        public void GetWatermarkFileGivesTheServedImage()
        {
            // The 7×5 image is saved into the folder the server serves, so its path is fetched
            // like any other file.
            using (Bitmap image = new Bitmap(7, 5))
            {
                image.Save(Path.Combine(dir, "watermark.png"), ImageFormat.Png);
            }
            ConnectService service = new ConnectService();
            Bitmap bitmap = null;

            Assert.True(service.GetWatermarkFile(ClientCommon.host, "/watermark.png", ref bitmap));
            Assert.Equal(new Size(7, 5), bitmap.Size);
            // A 404 makes GetWatermarkFile return false, with an error text that begins 连接服务器失败：.
            Assert.False(service.GetWatermarkFile(ClientCommon.host, "/missing.png", ref bitmap));
            Assert.StartsWith("连接服务器失败：", service.GetErrorInfo());
        }
    }
}
