/*
 * Carries one print job as the client shows it: a numeric page count, a DateTime creation time,
 * and colour and duplex as text labels, which the tests expect as 彩色/黑白 and 双面/单面.
 */
using System;

namespace sydenor.printhub.notify
{
    /// <summary>
    /// 打印作业信息
    /// </summary>
    public class JobInfoModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 黑白/彩色
        /// </summary>
        public string ColorType { get; set; }

        /// <summary>
        /// 单面/双面
        /// </summary>
        public string SimpleDuplexType { get; set; }

        public int PageCount { get; set; }

        public string PageSize { get; set; }
    }
}
