/*
 * Keeps one process-wide login session on top of a single ConnectService. It logs in by one of
 * four modes chosen from ClientCommon.mode and stores the returned token and response. It then
 * uses them for uploads, job listing and deletion, share messages and exit. Each login asks Router
 * for a reachable server, and processLoginResult records the job server host that PostFile
 * prefers. getJobs and deleteJobs retry once after a fresh login when the first attempt fails.
 */
using Newtonsoft.Json.Linq;

namespace sydenor.printhub.notify
{
    public class Login
    {
        private static Login _instance;
        private static readonly object lockObj = new object();
        /// <summary>
        /// This one instance serves every method, so isFromMessage and listenPort set through
        /// setListenPort apply to every later login.
        /// </summary>
        private ConnectService connectService = new ConnectService();
        /// <summary>
        /// Taken from the JobServerIP field of the last successful login. Null makes PostFile fall
        /// back to Router.
        /// </summary>
        private string jobServerHost = null;
        /// <summary>
        /// Last login response. A failed login leaves the previous one in place.
        /// </summary>
        public JObject joRet = null;
        public string strToken { get; private set; }
        public string errMsg { get; private set; }

        public string getUserId()
        {
            if (joRet == null)
            {
                return string.Empty;
            }
            // GetValue matches the name exactly, so only a field spelled "userid" counts. An
            // absent field or no login at all gives an empty string.
            JToken useridToken = joRet.GetValue("userid");
            if (useridToken != null)
            {
                return useridToken.ToString();
            }
            return string.Empty;
        }

        public void setListenPort(int listenPort)
        {
            connectService.isFromMessage = true;
            connectService.listenPort = listenPort;
        }

        public static Login Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops two
                // threads that both saw null from each creating an instance.
                if (_instance == null)
                {
                    lock (lockObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new Login();
                        }
                    }
                }

                return _instance;
            }
        }


        public bool UserLogin()
        {
            // With no stored password, user-name login is not attempted and errMsg is left
            // unchanged.
            if (string.IsNullOrEmpty(ClientCommon.password))
            {
                return false;
            }
            var loginHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(loginHost))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            // The stored password is passed through ClientCommon.AesDecrypt before it is sent.
            string password = ClientCommon.AesDecrypt(ClientCommon.password);
            strToken = connectService.LoginUser(ClientCommon.userName, password, ClientCommon.mac, loginHost, ref joRet);
            return processLoginResult();
        }

        public bool MacLogin()
        {
            var loginHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(loginHost))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            strToken = connectService.AuthByMac(ClientCommon.mac, loginHost, ref joRet);
            return processLoginResult();
        }

        public bool IPLogin()
        {
            var loginHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(loginHost))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            strToken = connectService.AuthByIP(ClientCommon.mac, loginHost, ref joRet);
            return processLoginResult();
        }


        public void exit()
        {
            var loginHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(loginHost) || string.IsNullOrEmpty(strToken))
            {
                return;
            }

            connectService.exit(loginHost, strToken);
        }

        public bool DomainLogin()
        {
            var loginHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(loginHost))
            {
                errMsg = "The server can't be connected!";
                return false;
            }
            LogHelper.WriteLog("域:" + System.Environment.UserDomainName + ",域用户" + System.Environment.UserName);
            strToken = connectService.AuthByDomainUser(System.Environment.UserDomainName, System.Environment.UserName,
                ClientCommon.mac, loginHost, ref joRet);
            return processLoginResult();
        }

        private bool processLoginResult()
        {
            if (string.IsNullOrEmpty(strToken))
            {
                errMsg = connectService.GetErrorInfo();
                LogHelper.WriteLog(connectService.GetErrorInfo());
                return false;
            }
            // joRet is read only after a non-empty token, at which point the ConnectService call
            // has just replaced it with the current response.
            if (joRet["JobServerIP"] != null)
            {
                jobServerHost = joRet["JobServerIP"].ToString();
            }
            else
            {
                jobServerHost = null;
            }
            return true;
        }

        public string PostFile(string file, string strProperties)
        {
            string host = string.IsNullOrEmpty(jobServerHost) ? Router.Instance.getAvaliableServer() : jobServerHost;
            if (string.IsNullOrEmpty(host))
            {
                errMsg = "The server can't be connected!";
                return errMsg;
            }
            // Returns null on success and the error text otherwise, so callers test for null
            // rather than for a flag.
            if (
                !connectService.PostFile(file, strToken, strProperties, host, ClientCommon.defaultPrinter))
            {
                return connectService.GetErrorInfo();
            }
            return null;
        }

        public void sendShareMessage(string msg)
        {
            var host = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(host))
            {
                errMsg = "The server can't be connected!";
                return;
            }
            connectService.sendShareMessage(host, strToken, msg);
        }

        public void jobCompleted(string docName, string docFilePath)
        {
            // Uses the configured ClientCommon.host directly rather than the server Router picks.
            connectService.jobCompleted(ClientCommon.host, docName, docFilePath);
        }

        public System.Collections.Generic.List<JobInfoModel> getJobs()
        {
            var jobList = connectService.GetJobList(strToken);
            // Retries once after a fresh login, and only when the failed call left m_strError
            // non-empty.
            if (jobList == null && !string.IsNullOrEmpty(connectService.m_strError))
            {
                if (connectServer())
                {
                    jobList = connectService.GetJobList(strToken);
                }
            }

            return jobList;
        }

        public void deleteJobs(string jobIds)
        {
            bool result = connectService.deleteJob(strToken, jobIds);
            // Any false result triggers one re-login and a second attempt whose outcome is
            // ignored.
            if (!result)
            {
                if (connectServer())
                {
                    connectService.deleteJob(strToken, jobIds);
                }
            }
        }


        public bool connectServer()
        {
            LogHelper.WriteLog("开始连接服务器");
            bool isLogined=false;
            // Mode "0" uses the stored credentials, "1" the MAC endpoint, "2" the IP endpoint and
            // "3" the Windows domain account. Any other value attempts no login and returns false.
            switch (ClientCommon.mode)
            {
                case "0":
                   isLogined= UserLogin();
                    break;
                    
                case "1":
                   isLogined= MacLogin();
                    break;
                   
                case "2":
                   isLogined= IPLogin();
                    break;
                case "3":
                    isLogined = DomainLogin();
                    break;
            }
            return isLogined;
        }
    }
}
