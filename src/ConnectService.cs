using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace sydenor.printhub.notify
{
    public class ConnectService
    {
        /// <summary>
        /// Holds the last error text. Every failing call overwrites it and no call clears it on
        /// success, so it only means something right after a call that reported failure.
        /// </summary>
        public string m_strError { get; private set; }
        /// <summary>
        /// 是否主动消息
        /// </summary>
        public bool isFromMessage { get; set; }

        /// <summary>
        /// Sent as the listenPort query value on each login request. It stays 0 until set, which
        /// gives "&amp;listenPort=0".
        /// </summary>
        public int listenPort { get; set; }

        public ConnectService()
        {
            // Requests report isfrommessage=False until Login.setListenPort turns this on.
            isFromMessage = false;
        }

        public string GetErrorInfo()
        {
            return m_strError;
        }

        /**初始化客户端设置 */
        /// <summary>
        /// 初始化客户端设置
        /// </summary>
        /// <param name="strAdminName">管理员名称</param>
        /// <param name="strPwd">管理员密码</param>
        /// <param name="strMac">客户端的MAC地址</param>
        /// <returns>成功返回1</returns>
        public bool InitClientSetting(string strAdminName, string strPwd, string strMac)
        {
            // The setup URL comes whole from config instead of being built from a host. Each query
            // value is escaped, so an & or a space in the password stays inside its own value.
            string strGetUrl = ClientCommon.ReadIniData("ClientSetupUrl", "http://203.0.113.10/printcloud/printservice/clientsetup", ClientCommon.sConfigFile, "Config") +
                               "?adminName=" + Uri.EscapeDataString(strAdminName) +
                               "&adminPwd=" + Uri.EscapeDataString(strPwd) +
                               "&clientMac=" + Uri.EscapeDataString(strMac);

            try
            {
                string jsonData = HttpHelper.CreateGetHttpResponse(strGetUrl);
                if (null == jsonData)
                {
                    return false;
                }

                JObject jo = JObject.Parse(jsonData);
                if (null == jo)
                {
                    return false;
                }


                // When the response has no "code" field, the indexer returns null and ToString
                // throws. The catch then stores the exception message.
                string code = jo["code"].ToString();
                //判断结果,如果成功,code值为"01"
                if (code != "01")
                {
                    // Unlike the login methods, setup failures ignore the server's "err" text and
                    // map the code to a fixed message. For example, "91" becomes the wrong user
                    // name or password message.
                    SetErrorinfo(code);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                m_strError = e.Message;
                return false;
            }
        }


        /// <summary>
        /// 登录客户端
        /// 失败则返回null，成功返回token，登录失败错误消息通过 m_strError 获取。
        /// </summary>
        /// <param name="strUserName">用户名</param>
        /// <param name="strPwd">经过AES加密的密码</param>
        /// <param name="strMac">mac</param>
        /// <param name="strHost">服务器地址</param>
        /// <param name="joRet">返回的josn对象</param>
        /// <returns></returns>
        public string LoginUser(string strUserName, string strPwd, string strMac, string strHost, ref JObject joRet)
        {
            // Applies the same scheme rule as buildHost, written inline here.
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }

            // isFromMessage is rendered by bool.ToString, so the query carries isfrommessage=True
            // or isfrommessage=False.
            string token;
            //URL
            string strGetUrl = strHost + ClientCommon.ReadIniData("PortLoginUser", @"/printhub/printservice/authbyuserpwd", ClientCommon.sConfigFile, "Config") +
                               "?username=" + Uri.EscapeDataString(strUserName) +
                               "&pwd=" + Uri.EscapeDataString(strPwd) +
                               "&mac=" + Uri.EscapeDataString(strMac) +
                               "&isfrommessage=" + isFromMessage.ToString() +
                               "&listenPort=" + listenPort;
            
            try
            {
                string jsonData = HttpHelper.CreateGetHttpResponse(strGetUrl);
                if (null == jsonData)
                {
                    return "";
                }

                JObject jo = JObject.Parse(jsonData);
                if (null == jo)
                {
                    return "";
                }

                string code = jo["code"].ToString();
                //判断登录结果,如果成功,code值为"01"
                if (code != "01")
                {
                    // A failure leaves joRet untouched, so a caller that passes in its previous
                    // response keeps that old object. Only the server's "err" text is recorded.
                    m_strError = jo["err"].ToString();
                    return "";
                }

                token = jo["token"].ToString();
                // The whole response goes back to the caller so it can read other fields such as
                // JobServerIP or userid.
                joRet = jo;

                return token;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.StackTrace);
                // Every exception ends here with an empty token. That includes a non-success HTTP
                // status raised from HttpHelper.CreateGetHttpResponse and malformed JSON.
                m_strError = "连接服务器失败：" + e.Message;
                return "";
            }
        }

        /// <summary>
        /// 将源流中的字节写入目标流 
        /// </summary>
        public void CopyTo(Stream source, Stream destination)
        {
            // Only a null destination throws. A source that cannot be read, or a destination that
            // cannot be written, makes the copy return quietly and leaves the destination
            // unchanged.
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (!source.CanRead && !source.CanWrite)
            {
                return;
            }
            if (!destination.CanRead && !destination.CanWrite)
            {
                return;
            }
            if (!source.CanRead)
            {
                return;
            }
            if (!destination.CanWrite)
            {
                return;
            }
            // A fixed 4096-byte buffer keeps memory use the same whatever the stream length.
            InternalCopyTo(source, destination, 4096);
        }

        /// <summary>
        /// 将字节流写入目标流
        /// </summary>
        private void InternalCopyTo(Stream source, Stream destination, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            int count;
            // Read returns 0 at end of stream. Each pass writes only count bytes because the last
            // chunk is usually partial; for example, 10000 bytes copy as 4096, 4096 and 1808.
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }




        /// <summary>
        /// 获取水印文件
        /// </summary>
        /// <param name="strHost"></param>
        /// <param name="strWatermarkUrl">水印文件url</param>
        /// <param name="bitMap">图片内容</param>
        /// <returns></returns>
        public bool GetWatermarkFile(string strHost, string strWatermarkUrl, ref Bitmap bitMap)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }
            //URL
            string strGetUrl = strHost + strWatermarkUrl;

            try
            {
                HttpWebRequest myHttpWebRequest = WebRequest.Create(strGetUrl) as HttpWebRequest;
                // Timeout is in milliseconds, so the request waits up to 100 seconds for a
                // response.
                myHttpWebRequest.Timeout = 100000;
                // The memory stream is not disposed because a Bitmap built from a stream needs
                // that stream to stay open for the bitmap's whole lifetime.
                MemoryStream ms = new MemoryStream();
                using (WebResponse myHttpWebResponse = myHttpWebRequest.GetResponse())
                {
                    // Disposing the response at the end of the using block closes this stream,
                    // which is why its bytes are copied into the memory stream first.
                    Stream myStream = myHttpWebResponse.GetResponseStream();
                    CopyTo(myStream, ms);
                }
                // The copy left the position at the end, so without this rewind Bitmap would read
                // no image data.
                ms.Position = 0;

                // Data that is not a valid image makes the constructor throw. The method then
                // returns false and bitMap keeps its old value.
                bitMap = new Bitmap(ms);
                return true;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.StackTrace);
                m_strError = "连接服务器失败：" + e.Message;
                return false;
            }
        }


        /** 解析error code 信息*/
        /// <summary>
        /// 通过 strErrCode 获取提醒信息
        /// </summary>
        /// <param name="strErrCode"></param>
        private void SetErrorinfo(string strErrCode)
        {
            // Maps codes 500, 404, 413, 91 and 92 to fixed messages: server error, wrong server
            // address, print file too large, and wrong user name or password for both 91 and 92.
            // Any other code, such as "02", gets the same generic server-error text as 500.
            if (strErrCode == "500")
            {
                m_strError = "服务器发生错误，请联系管理员";
            }
            else if (strErrCode == "404")
            {
                m_strError = "服务器地址配置错误，请联系管理员重新配置地址";
            }
            else if (strErrCode == "413")
            {
                m_strError = "打印文件过大，请联系管理员";
            }
            else if (strErrCode == "92" || strErrCode == "91")
            {
                m_strError = "用户名或密码错误";
            }
            else
                m_strError = "服务器发生错误，请联系管理员";
        }

        /// <summary>
        /// 上传打印内容
        /// </summary>
        /// <param name="strToken"></param>
        /// <param name="strProperties"></param>
        /// <param name="strHost"></param>
        /// <param name="defPrinterId"></param>
        /// <returns></returns>
        public bool PostMesg(string strToken, string strProperties, string strHost, string defPrinterId)
        {
            // Sends the token, print properties and default printer as multipart form fields with
            // no file attached. It uses the PortPostMesg path, whose default is the same upload
            // endpoint that PostFile uses.
            try
            {
                if (strHost.IndexOf("http") == -1)
                {
                    strHost = "http://" + strHost;
                }

                //字段列表
                NameValueCollection nv = new NameValueCollection
                {
                    { "token", strToken },
                    { "printProperties", strProperties },
                    { "defPrinterId", defPrinterId }
                };
                //postURL
                string postUrl = strHost + ClientCommon.ReadIniData("PortPostMesg", @"/printhub/printservice/fileupload", ClientCommon.sConfigFile, "Config");
                string strPostMesg = HttpHelper.PostMessage(postUrl, nv);
                // PostMessage logs its own transport and HTTP errors and returns null. In that
                // case this method leaves m_strError as it was.
                if (null == strPostMesg)
                {
                    return false;
                }

                JObject jo = JObject.Parse(strPostMesg);
                string code = jo["code"].ToString();
                //判断结果,如果成功,code值为"01"
                if (code != "01")
                {
                    m_strError = jo["err"].ToString();
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.StackTrace);
                m_strError = "连接服务器失败：" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// 上传打印文件
        /// </summary>
        /// <param name="file"></param>
        /// <param name="strToken"></param>
        /// <param name="strProperties"></param>
        /// <param name="strHost"></param>
        /// <param name="defPrinterId"></param>
        /// <returns></returns>
        public bool PostFile(string file, string strToken, string strProperties, string strHost, string defPrinterId)
        {
            // Delegates to HttpHelper.HttpUploadFile, which may move the file into the shared
            // document folder and send its path instead of its bytes. Unlike PostMesg, transport
            // errors are thrown from there and land in the catch below.
            try
            {
                if (strHost.IndexOf("http") == -1)
                {
                    strHost = "http://" + strHost;
                }

                //字段列表
                NameValueCollection nv = new NameValueCollection
                {
                    { "token", strToken },
                    { "printProperties", strProperties },
                    { "defPrinterId", defPrinterId }
                };
                //postURL
                string postUrl = strHost + ClientCommon.ReadIniData("PortPostFile", @"/printhub/printservice/fileupload", ClientCommon.sConfigFile, "Config");
                string strPostMesg = HttpHelper.HttpUploadFile(postUrl, file, nv);
                JObject jo = JObject.Parse(strPostMesg);
                string code = jo["code"].ToString();
                //判断结果,如果成功,code值为"01"
                if (code != "01")
                {
                    m_strError = jo["err"].ToString();
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Only the message is logged here, not the stack trace, and m_strError gets the
                // bare message without the connection-failed prefix.
                LogHelper.WriteLog(e.Message);
                m_strError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// 根据Mac地址认证
        /// </summary>
        /// <param name="strMac"></param>
        /// <param name="strHost"></param>
        /// <param name="joRet"></param>
        /// <returns></returns>
        public string AuthByMac(string strMac, string strHost, ref JObject joRet)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }

            // Only the mac value plus the isfrommessage and listenPort values are sent. A token
            // comes back when the code is "01".
            string url = strHost +
                ClientCommon.ReadIniData("PortAuthByMac", @"/printhub/printservice/authByMac",
                    ClientCommon.sConfigFile, "Config") + "?mac=" + strMac + "&isfrommessage=" + isFromMessage.ToString() + "&listenPort=" + listenPort;
            try
            {
                string jsonData = HttpHelper.CreateGetHttpResponse(url);
                if (null == jsonData)
                {
                    return "";
                }

                JObject jo = JObject.Parse(jsonData);
                if (null == jo)
                {
                    return "";
                }

                string code = jo["code"].ToString();
                //判断结果,如果成功,code值为"01"
                if (code != "01")
                {
                    m_strError = jo["err"].ToString();
                    return "";
                }

                // joRet is assigned before "token" is read. A success response without that field
                // still replaces joRet, while the method returns an empty string from the catch.
                joRet = jo;
                string token = jo["token"].ToString();
                return token;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.Message);
                m_strError = e.Message;
                return "";
            }
        }


        /// <summary>
        /// Works like AuthByMac except for the config key PortAuthByIP and its default path. The
        /// query parameter is still named mac.
        /// </summary>
        public string AuthByIP(string strMac, string strHost, ref JObject joRet)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }

            string url = strHost +
                ClientCommon.ReadIniData("PortAuthByIP", @"/printhub/printservice/authByIP",
                    ClientCommon.sConfigFile, "Config") + "?mac=" + strMac + "&isfrommessage=" + isFromMessage.ToString() + "&listenPort=" + listenPort;
            try
            {
                string jsonData = HttpHelper.CreateGetHttpResponse(url);
                if (null == jsonData)
                {
                    return "";
                }

                JObject jo = JObject.Parse(jsonData);
                if (null == jo)
                {
                    return "";
                }

                string code = jo["code"].ToString();
                //判断结果,如果成功,code值为"01"
                if (code != "01")
                {
                    m_strError = jo["err"].ToString();
                    return "";
                }

                joRet = jo;
                string token = jo["token"].ToString();
                return token;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.Message);
                m_strError = e.Message;
                return "";
            }
        }





        /// <summary>
        /// 根据域用户认证
        /// </summary>
        /// <param name="strDomain"></param>
        /// <param name="strDomainUser"></param>
        /// <param name="strMac"></param>
        /// <param name="strHost"></param>
        /// <param name="joRet"></param>
        /// <returns></returns>
        public string AuthByDomainUser(string strDomain, string strDomainUser, string strMac, string strHost, ref JObject joRet)
        {
            if (strHost.IndexOf("http") == -1)
            {
                strHost = "http://" + strHost;
            }

            // Domain and user name are escaped, so any spaces or ampersands in them stay inside
            // their own query values.
            string strGetUrl = strHost + ClientCommon.ReadIniData("PortAuthByDomainUser", @"/printhub/printservice/authByDomainUser", ClientCommon.sConfigFile, "Config") +
                               "?domain=" + Uri.EscapeDataString(strDomain) +
                               "&domainUser=" + Uri.EscapeDataString(strDomainUser) +
                               "&mac=" + Uri.EscapeDataString(strMac) +
                               "&isfrommessage=" + isFromMessage.ToString() +
                               "&listenPort=" + listenPort;
            string token;
            try
            {
                string jsonData = HttpHelper.CreateGetHttpResponse(strGetUrl);
                if (null == jsonData)
                {
                    return "";
                }

                JObject jo = JObject.Parse(jsonData);
                if (null == jo)
                {
                    return "";
                }

                string code = jo["code"].ToString();
                //判断结果,如果成功,code值为"01"
                if (code != "01")
                {
                    m_strError = jo["err"].ToString();
                    return "";
                }

                joRet = jo;
                token = jo["token"].ToString();
                return token;
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.Message);
                m_strError = e.Message;
                return "";
            }
        }

        /// <summary>
        /// 客户端退出
        /// </summary>
        /// <param name="host"></param>
        /// <param name="token"></param>
        public void exit(string host, string token)
        {
            // The raw response text is only logged. Any failure is logged and swallowed, so the
            // caller never sees an exception from this method.
            try
            {
                var url = buildHost(host) +
                 ClientCommon.ReadIniData("ClientExit", @"/printhub/printservice/messageClientExit",
                     ClientCommon.sConfigFile, "Config") + "?token=" + token;
                var jo = HttpHelper.CreateGetHttpResponse(url);
                LogHelper.WriteLog("退出," + jo);
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.Message);
            }
        }

        /// <summary>
        /// 发送分享用名名等信息
        /// </summary>
        /// <param name="host"></param>
        /// <param name="token"></param>
        /// <param name="message"></param>
        public void sendShareMessage(string host, string token, string message)
        {
            // Posts multipart form data through HttpHelper.PostMessage. A null response means
            // PostMessage has already logged the failure.
            NameValueCollection nv = new NameValueCollection
            {
                { "token", token },
                { "message", message },
            };
            var url = buildHost(host) + ClientCommon.ReadIniData("SendShareMessage", @"/printhub/printservice/sendShareMessage",
                     ClientCommon.sConfigFile, "Config");
            var response = HttpHelper.PostMessage(url, nv);
            if (null == response)
            {
                return ;
            }

            // Parsing and the code check run outside any try block, so malformed JSON or a missing
            // field throws to the caller.
            JObject jo = JObject.Parse(response);
            string code = jo["code"].ToString();
            //判断结果,如果成功,code值为"01"
            if (code != "01")
            {
                m_strError = jo["err"].ToString();
                LogHelper.WriteLog(m_strError);
            }
        }

        /// <summary>
        /// The form carries only docName and docFilePath. Null responses and server errors are
        /// handled the same way as in sendShareMessage.
        /// </summary>
        public void jobCompleted(string host, string docName, string docFilePath)
        {
            NameValueCollection nv = new NameValueCollection
            {
                { "docName", docName },
                { "docFilePath", docFilePath },
            };
            var url = buildHost(host) + ClientCommon.ReadIniData("JobCompleted", @"/printhub/printservice/jobCompleted",
                     ClientCommon.sConfigFile, "Config");
            var response = HttpHelper.PostMessage(url, nv);
            if (null == response)
            {
                return;
            }

            JObject jo = JObject.Parse(response);
            string code = jo["code"].ToString();
            //判断结果,如果成功,code值为"01"
            if (code != "01")
            {
                m_strError = jo["err"].ToString();
                LogHelper.WriteLog(m_strError);
            }
        }
        public static string buildHost(string host)
        {
            if (host.IndexOf("http") == -1)
            {
                host = "http://" + host;
            }
            return host;
        }

        /// <summary>
        /// 获取作业列表
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public List<JobInfoModel> GetJobList(string token)
        {
            // Asks Router for a reachable server on every call instead of using a stored host. If
            // there is none, the method fails before any request is sent.
            string strHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(strHost))
            {
                m_strError = "The server can't be connected!";
                return null;
            }

            try
            {
                var url = buildHost(strHost) + ClientCommon.ReadIniData("GetJobList", @"/printhub/printservice/getJobList",
                        ClientCommon.sConfigFile, "Config") + "?token=" + token;
                var response = HttpHelper.CreateGetHttpResponse(url);
                // A non-success status makes CreateGetHttpResponse throw. The catch below then
                // returns null with m_strError set.
                JObject jo = JObject.Parse(response);
                string code = jo["code"].ToString();
                // Only codes "01" and "91" are handled. Any other code falls out of the switch to
                // the final return null without touching m_strError.
                switch (code)
                {
                    case "01":
                        // joblist is parsed as a list of string maps, so every field is read as
                        // text. A missing key such as "pagesize" throws KeyNotFoundException, and
                        // the whole list is lost to the catch.
                        var jobList = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(jo["joblist"].ToString());
                        List<JobInfoModel> listModel = new List<JobInfoModel>();
                        foreach (Dictionary<string, string> item in jobList)
                        {
                            long ticks;
                            // submittime is read as milliseconds since the Unix epoch in UTC; an
                            // unparsable value leaves ticks at 0, which gives the epoch itself.
                            // For example, "1500" becomes 1.5 seconds after the epoch and is then
                            // converted to local time.
                            long.TryParse(item["submittime"], out ticks);
                            DateTime orign = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            DateTime targetDt = orign.AddMilliseconds(ticks).ToLocalTime();

                            int pageCount;
                            // An unparsable page count leaves pageCount at 0.
                            int.TryParse(item["pagecount"], out pageCount);

                            var simpleDuplexType = "单面";
                            // Only the exact value "OneSided" is shown as single-sided. Any other
                            // value, including an empty one, is shown as double-sided.
                            if (item["duplex"] != "OneSided")
                            {
                                simpleDuplexType = "双面";
                            }

                            var colorType = "黑白";
                            // In the same way, only "Grayscale" is labelled black and white and
                            // every other value is labelled colour.
                            if (item["color"] != "Grayscale")
                            {
                                colorType = "彩色";
                            }

                            JobInfoModel model = new JobInfoModel()
                            {
                                Id = item["id"],
                                Name = item["name"],
                                CreateTime = targetDt,
                                ColorType = colorType,
                                SimpleDuplexType = simpleDuplexType,
                                PageCount = pageCount,
                                PageSize = item["pagesize"],
                            };
                            listModel.Add(model);
                        }
                        return listModel;
                    // Code "91" passes on the server's err text. That leaves m_strError non-empty,
                    // which lets Login.getJobs retry after a fresh login.
                    case "91":
                        m_strError = jo["err"].ToString();
                        return null;
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.Message);
                m_strError = "连接服务器失败：" + e.Message;
            }
            return null;
        }

        /// <summary>
        /// 删除作业
        /// </summary>
        /// <param name="token"></param>
        /// <param name="jobIds"></param>
        /// <returns></returns>
        public bool deleteJob(string token, string jobIds)
        {
            // Returns true only on code "01". Code "91", any other code, an exception, or no
            // reachable server all return false, but only the last of these sets m_strError.
            string strHost = Router.Instance.getAvaliableServer();
            if (string.IsNullOrEmpty(strHost))
            {
                m_strError = "The server can't be connected!";
                return false;
            }
            try
            {
                var url = buildHost(strHost) + ClientCommon.ReadIniData("DeleteJob", @"/printhub/api/sdk/deleteJob",
                        ClientCommon.sConfigFile, "Config") + "?token=" + token + "&jobs=" + jobIds;
                var response = HttpHelper.CreateGetHttpResponse(url);
                // The raw response is logged before parsing, so a malformed reply is still
                // recorded.
                LogHelper.WriteLog("删除作业：" + response);
                JObject jo = JObject.Parse(response);
                string code = jo["code"].ToString();
                switch (code)
                {
                    case "01":
                        return true;
                    case "91":
                        return false;
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(e.Message);
            }

            return false;
        }

    }

}
