/*
 * Checks whether the configured print server is reachable by opening a TCP connection to its host
 * and port and waiting at most three seconds. The shared instance returns ClientCommon.host when
 * the connection succeeds and null otherwise, logging any exception.
 */
using System;
using System.Net.Sockets;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 选择可连接的打印服务器
    /// </summary>
    public class Router
    {
        private static readonly Router _instance = new Router();
        private const int ConnectTimeout = 3000;

        public static Router Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// 服务器可连接时返回 ClientCommon.host,否则返回 null
        /// </summary>
        /// <returns></returns>
        public string getAvaliableServer()
        {
            // An unset host returns null before any network attempt.
            string host = ClientCommon.host;
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }
            try
            {
                Uri uri = new Uri(ConnectService.buildHost(host));
                using (TcpClient client = new TcpClient())
                {
                    // Wait returns false once 3000 ms pass, so a host that never answers ends as
                    // null without an exception. A refused connection instead makes Wait throw,
                    // and that exception is logged below.
                    if (client.ConnectAsync(uri.Host, uri.Port).Wait(ConnectTimeout) && client.Connected)
                    {
                        return host;
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.WriteLog("连接服务器 " + host + " 失败：" + e.Message);
            }
            return null;
        }
    }
}
