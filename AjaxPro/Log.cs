/*
 * Gathers log text, either in an instance buffer or through direct static calls, and appends it to
 * a text file under a Log folder in the application's base directory. Instance methods build up
 * the buffer, and AddEnd passes it through Output, which adds a titled, timestamped header. Static
 * Add uses a fixed title, and the public AddContent writes raw text with no header.
 */
using System;
using System.Web;
using System.Text;

namespace AjaxPro
{
    public class Log
    {
        StringBuilder sb = new StringBuilder();
        public Log()
        {
        }
        public void AddText(string strText)
        {
            sb.Append(strText);
        }
        public void AddLine(string strLine)
        {
            sb.Append(strLine);
            sb.Append("\r\n");
        }
        /// <summary>
        /// 加入异常信息
        /// </summary>
        internal void AddException(Exception err)
        {
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
                sb.Append("错误页面：" + HttpContext.Current.Request.UrlReferrer + "\r\n错误信息：");
            sb.Append(string.Format("\tMessage:{0}\r\n\tStackTrace:{1}\r\n", err.Message, err.StackTrace));
        }
        /// <summary>
        /// 结束保存日志
        /// </summary>
        public void AddEnd(string strTitle)
        {
            Output(strTitle, sb.ToString());
        }

        private static void Output(string strTitle, string strText)
        {
            DateTime now = DateTime.Now;
            // Text is framed as the title, a full-width colon, the local time, then dashes; a
            // trailing line break is added only for non-empty text.
            AddContent(now, strTitle + "：" + (now.ToString("yyyy-MM-dd HH:mm:ss")) + "  ----------\r\n" + strText + (strText.Length > 0 ? "\r\n" : ""));
        }

        public static void Add(string strText)
        {
            Output("输出", strText);
        }
        private static void AddContent(DateTime now, string strContent)
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory + "Log/";
                if (!System.IO.Directory.Exists(basePath))
                {
                    System.IO.Directory.CreateDirectory(basePath);
                }
                // The name uses the local date, so every write on one day appends to the same
                // file.
                string filePath = basePath + "Log_" + (now.ToString("yyyyMMdd")) + ".txt";
                // Any failure here, including creating the folder, is swallowed by the empty
                // catch, so the caller never sees it.
                System.IO.File.AppendAllText(filePath, strContent);
            }
            catch { }
        }

        public static void AddContent(string strContent)
        {
            DateTime now = DateTime.Now;
            AddContent(now, strContent);
        }
    }

}
