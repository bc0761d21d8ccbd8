/*
 * Ensures a job folder exists and returns its path unchanged. CreateDirectory also creates missing
 * parent folders and does nothing when the folder already exists.
 */
using System.IO;

namespace sydenor.printhub.notify
{
    public static class Utils
    {
        /// <summary>
        /// 获取作业目录,不存在则创建
        /// </summary>
        /// <param name="root"></param>
        /// <returns></returns>
        public static string getDocDir(string root)
        {
            Directory.CreateDirectory(root);
            return root;
        }
    }
}
