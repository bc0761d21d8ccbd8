/*
 * Carries the client's HTTP traffic in two ways. GET requests go through an HttpClient that stamps
 * a locale-only User-Agent. POST requests are multipart/form-data bodies built by hand over
 * HttpWebRequest, carrying plain fields or fields plus files. Every upload overload funnels into
 * the four-argument HttpUploadFile, with UTF-8 as the default encoding. PostMessage logs and
 * swallows its errors and returns null, whereas HttpUploadFile and CreateGetHttpResponse let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Http;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 用于客户端的Http请求
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// Encodes form text in PostMessage and in the upload overloads that take no encoding.
        /// Boundary lines always use ASCII.
        /// </summary>
        private static readonly Encoding DEFAULTENCODE = Encoding.UTF8;

        /// <summary>
        /// 用于上传文件,发送waterprint字段
        /// </summary>
        /// <param name="url"></param>
        /// <param name="file"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string HttpUploadFile(string url, string file, NameValueCollection data)
        {
            return HttpUploadFile(url, file, data, DEFAULTENCODE);
        }

        /// <summary>
        /// 用于上传打印配置信息
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string PostMessage(string url, NameValueCollection data)
        {
            // The boundary is a run of dashes followed by the current tick count in hex. Each part
            // is preceded by CRLF, "--" and the boundary, and the body ends with the boundary
            // followed by "--".
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            var beginBoundary = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            var endBoundary = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            var myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            myHttpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            myHttpWebRequest.Method = "POST";
            myHttpWebRequest.KeepAlive = true;
            myHttpWebRequest.Credentials = CredentialCache.DefaultCredentials;
            myHttpWebRequest.UserAgent = getUserAgent();
            try
            {
                HttpWebResponse webResponse;
                using (var stream = myHttpWebRequest.GetRequestStream())
                {
                    var formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                    // With fields token and message, the body is: boundary, token part, boundary,
                    // message part, closing boundary. A null collection sends only the closing
                    // boundary.
                    if (data != null)
                        foreach (string key in data.Keys)
                        {
                            stream.Write(beginBoundary, 0, beginBoundary.Length);
                            // Values are written unescaped. data[key] joins repeated keys with
                            // commas, as NameValueCollection does.
                            var formitem = string.Format(formdataTemplate, key, data[key]);
                            var formitembytes = DEFAULTENCODE.GetBytes(formitem);
                            stream.Write(formitembytes, 0, formitembytes.Length);
                        }

                    stream.Write(endBoundary, 0, endBoundary.Length);
                }

                // GetResponse throws WebException for a non-success status, so such replies are
                // logged and returned as null rather than as body text.
                webResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
                using (var sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLog("post " + url + ",error " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="file"></param>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string HttpUploadFile(string url, string file, NameValueCollection data, Encoding encoding)
        {
            return HttpUploadFile(url, new[] { file }, data, encoding);
        }

        /// <summary>
        /// 上传多个文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="files"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string HttpUploadFile(string url, string[] files, NameValueCollection data)
        {
            return HttpUploadFile(url, files, data, DEFAULTENCODE);
        }


        /// <summary>
        /// 上传多个文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="files"></param>
        /// <param name="data"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string HttpUploadFile(
            string url,
            string[] files,
            NameValueCollection data,
            Encoding encoding)
        {
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            var beginBoundary = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            var endBoundary = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            var myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            myHttpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            myHttpWebRequest.Method = "POST";
            myHttpWebRequest.KeepAlive = true;
            myHttpWebRequest.Credentials = CredentialCache.DefaultCredentials;
            myHttpWebRequest.Timeout = 1800000; //30分钟没有完成则超时
            // Applies the same 30-minute limit to each read and write on the request and response
            // streams, in place of the default five minutes.
            myHttpWebRequest.ReadWriteTimeout = 1800000;
            myHttpWebRequest.UserAgent = getUserAgent();
            HttpWebResponse webResponse;
            using (var stream = myHttpWebRequest.GetRequestStream())
            {
                bool tranfer = true;
                var formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                if (data != null)
                {
                    // Runs only when data is non-null, shared-port mode is on and a document root
                    // is set. The first file is moved into the document folder under a new GUID
                    // name ending in .ps, and that path is added to the caller's collection as
                    // docFileName. No file bytes are sent, and any further entries in files are
                    // ignored.
                    if (ClientCommon.portShared == "true" && !string.IsNullOrEmpty(ClientCommon.DocRootPath))
                    {
                        var savePath = Utils.getDocDir(ClientCommon.DocRootPath) + "\\" + Guid.NewGuid().ToString() + ".ps";
                        LogHelper.WriteLog("作业名称 : " + savePath);
                        File.Move(files[0], savePath);
                        LogHelper.WriteLog("作业成功move : " + savePath);
                        data.Add("docFileName", savePath);
                        tranfer = false;
                    }
                    foreach (string key in data.Keys)
                    {
                        stream.Write(beginBoundary, 0, beginBoundary.Length);
                        var formitem = string.Format(formdataTemplate, key, data[key]);
                        var formitembytes = encoding.GetBytes(formitem);
                        stream.Write(formitembytes, 0, formitembytes.Length);
                    }
                }

                // Each file part is named uploadfile and carries the file's own name. Its raw
                // bytes are streamed in 4096-byte chunks, so a large file never sits fully in
                // memory.
                if (tranfer)
                {
                    var filedataTemplate =
                        "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/x-www-form-urlencoded\r\n\r\n";
                    var buffer = new byte[4096];
                    var bytesRead = 0;
                    for (var i = 0; i < files.Length; i++)
                    {
                        stream.Write(beginBoundary, 0, beginBoundary.Length);
                        var fileitem = string.Format(filedataTemplate, "uploadfile", Path.GetFileName(files[i]));
                        var fileitembytes = encoding.GetBytes(fileitem);
                        stream.Write(fileitembytes, 0, fileitembytes.Length);
                        using (var fs = new FileStream(files[i], FileMode.Open, FileAccess.Read))
                        {
                            while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                stream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }

                stream.Write(endBoundary, 0, endBoundary.Length);
            }
            // Exceptions from here and from the writes above are not caught, so callers such as
            // ConnectService.PostFile must handle them.
            webResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
            using (var sr = new StreamReader(webResponse.GetResponseStream()))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// 用于客户端的http get请求
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string CreateGetHttpResponse(string url)
        {
            // Creates and disposes a new HttpClient on each call, and blocks until the body
            // arrives. Wait rethrows failures, including non-success status codes, wrapped in
            // AggregateException.
            using (HttpClient hc = new HttpClient(new MyHttpClienHanlder()))
            {
                var task = hc.GetStringAsync(url);
                task.Wait();
                return task.Result;
            }
        }

        /// <summary>
        /// 生成User-Agent字段
        /// </summary>
        /// <returns></returns>
        public static string getUserAgent()
        {
            // For example, a zh-CN culture yields "locale=zh-CN;" and the invariant culture yields
            // "locale=;".
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var locale = "locale=" + culture.Name + ";";
            return locale;
        }
    }

    class MyHttpClienHanlder : HttpClientHandler
    {
        protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            System.Threading.CancellationToken cancellationToken)
        {
            // Adds the locale User-Agent to every request sent through this handler.
            // TryAddWithoutValidation skips the typed header parsing, which would reject
            // "locale=xx;" because it is not a product token.
            request.Headers.TryAddWithoutValidation("User-Agent", HttpHelper.getUserAgent());
            return base.SendAsync(request, cancellationToken);
        }
    }

}
