/*
 * Holds the client's settings as static fields that the calling program assigns, and offers two
 * helpers. The first reads key=value pairs from a named INI section. The second converts between
 * plain text and Base64 AES ciphertext using one fixed key and IV. The password field is meant to
 * hold AesEncrypt's output, and AesDecrypt turns it back with the same key and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 客户端设置,由调用程序赋值
    /// </summary>
    public static class ClientCommon
    {
        /// <summary>
        /// 客户端配置文件
        /// </summary>
        public static string sConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");

        /// <summary>
        /// 打印服务器地址, host[:port] 或 http://host[:port]
        /// </summary>
        public static string host;

        /// <summary>
        /// 登录方式: "0" 用户名密码, "1" MAC, "2" IP, "3" 域用户
        /// </summary>
        public static string mode;

        public static string userName;

        /// <summary>
        /// 经过AES加密的密码
        /// </summary>
        public static string password;

        public static string mac;

        public static string defaultPrinter;

        /// <summary>
        /// "true" 时通过共享目录传递打印文件
        /// </summary>
        public static string portShared;

        /// <summary>
        /// 共享目录
        /// </summary>
        public static string DocRootPath;

        /// <summary>
        /// The key is 32 UTF-8 bytes, so AES runs with a 256-bit key. The IV is 16 bytes, one AES
        /// block. Both methods share these two values, so text can only be decrypted with exactly
        /// these bytes.
        /// </summary>
        private static readonly byte[] AesKey = Encoding.UTF8.GetBytes("sydenor.printhub.notify.aes.key!");
        private static readonly byte[] AesIV = Encoding.UTF8.GetBytes("printhub.notify!");

        /// <summary>
        /// 读取ini文件中 [section] 下的 key=value,文件、节或键不存在时返回默认值
        /// </summary>
        public static string ReadIniData(string key, string defaultValue, string iniFile, string section)
        {
            // A null, empty or missing file path gives the default without any read.
            if (string.IsNullOrEmpty(iniFile) || !File.Exists(iniFile))
            {
                return defaultValue;
            }
            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(iniFile))
            {
                string line = rawLine.Trim();
                // A bracketed line switches the current section. Lines before any header have a
                // null section and so never match a named section.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int index = line.IndexOf('=');
                // The first '=' separates key from value, so a value may itself contain '='.
                // Requiring index > 0 skips lines with no key. Names compare case-insensitively
                // and the first match wins: " GetJobList = /jobs " under [Config] gives "/jobs",
                // and "Empty=" gives "".
                if (index > 0 && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// AES加密,返回Base64
        /// </summary>
        public static string AesEncrypt(string plainText)
        {
            // Aes.Create defaults to CBC mode with PKCS7 padding, so output is padded to whole
            // 16-byte blocks. An 8-byte password becomes one block, which is 24 Base64 characters.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(AesKey, AesIV))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// AES解密Base64密文
        /// </summary>
        public static string AesDecrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(AesKey, AesIV))
            {
                // Input that is not Base64 throws a FormatException here. A failure during
                // decryption also throws. Neither exception is caught in this method.
                byte[] bytes = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
}
