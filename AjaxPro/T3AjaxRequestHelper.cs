/*
 * Logs an ASP.NET request's details and duration as a pipe-delimited line, but only while a flag
 * file exists in the directory from SerializeHelper.SerializeRootPath(). The constructor captures
 * the start time and request data into a T3AjaxRequestInfo when the flag file is present. Save,
 * called once the work is done, computes elapsed milliseconds and appends one line to the info
 * file. Both catch and discard every exception, so logging problems do not reach the caller.
 */
using System;
using System.Web;
using System.IO;

namespace AjaxPro
{
	/// <summary>
	/// T3页面的请求操作类
	/// </summary>
    public class T3AjaxRequestHelper
    {
        /// <summary>
        /// T3的启用标志
        /// </summary>
        private const string T3AjaxRecordFlagFile = "T3AjaxRecordFlag.txt";
        /// <summary>
        /// T3的启用标志2
        /// </summary>
        private const string T3AjaxRecordFlagFile2 = "T3AjaxRecordFlag2.txt";
        /// <summary>
        /// T3的保存信息的文件名
        /// </summary>
        private const string T3AjaxRecordInfoFile = "T3AjaxRecordInfo.log";
        /// <summary>
        /// T3的保存信息的文件名
        /// </summary>
        private const string T3AjaxRecordInfoBakFile = "T3AjaxRecordInfo_bak.log";

        /// <summary>
        /// Full paths in the root directory joined with a backslash; they stay null if
        /// SerializeRootPath throws.
        /// </summary>
        private string myT3AjaxRecordFlagFile;
        private string myT3AjaxRecordFlagFile2;
        private string myT3AjaxRecordInfoFile;
        private string myT3AjaxRecordInfoBakFile;

        /// <summary>
        /// T3的请求信息
        /// </summary>
        T3AjaxRequestInfo t3Info;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="context"></param>
        public T3AjaxRequestHelper(HttpContext context)
        {
            try
            {
                string reportDataPath = SerializeHelper.SerializeRootPath();
                myT3AjaxRecordFlagFile = reportDataPath + "\\" + T3AjaxRecordFlagFile;
                myT3AjaxRecordFlagFile2 = reportDataPath + "\\" + T3AjaxRecordFlagFile2;
                myT3AjaxRecordInfoFile = reportDataPath + "\\" + T3AjaxRecordInfoFile;
                myT3AjaxRecordInfoBakFile = reportDataPath + "\\" + T3AjaxRecordInfoBakFile;

                // Without the flag file t3Info stays null and Save writes nothing; RequestMethod
                // is fixed text rather than taken from the request.
                if (System.IO.File.Exists(myT3AjaxRecordFlagFile))
                {
                    t3Info = new T3AjaxRequestInfo();
                    t3Info.RequestTime = System.DateTime.Now;
                    t3Info.RequestMethod = "GET_TypeJavaScriptHandler";
                    t3Info.RequestIsSucces = true;
                    t3Info.RequestHostIP = context.Request.UserHostAddress;
                    t3Info.RequestHostName = context.Request.UserHostName;
                    t3Info.RequestType = context.Request.RequestType;
                    t3Info.RequestUrl = context.Request.Url.AbsoluteUri;
                    t3Info.RequestUrlTranslated = context.Request.PhysicalPath;
                    t3Info.RequestBytesIn = context.Request.TotalBytes;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// T3信息
        /// </summary>
        public T3AjaxRequestInfo T3AjaxInfo
        {
            // Setting this to null turns a later Save into a no-op.
            get { return t3Info; }
            set { t3Info = value; }
        }


        /// <summary>
        /// 保存
        /// </summary>
        public void Save()
        {
            try
            {
                // The flag file is checked again, so deleting it between construction and Save
                // suppresses the line.
                if (t3Info != null && System.IO.File.Exists(myT3AjaxRecordFlagFile))
                {
                    // Elapsed time since the constructor, truncated to whole milliseconds; for
                    // example, 1234.7 ms is stored as 1234.
                    t3Info.RequestExecTime = (int)(System.DateTime.Now - t3Info.RequestTime).TotalMilliseconds;
                    t3Info.RequestIsSucces = true;
                    // Append mode keeps earlier lines and creates the file if it is absent.
                    System.IO.StreamWriter sw = new StreamWriter(myT3AjaxRecordInfoFile, true);
                    // Field order: time, method, elapsed ms, bytes in, bytes out, success flag,
                    // HTTP verb, URL, physical path, host name, host IP.
                    string line = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}"
                         , t3Info.RequestTime
                         , t3Info.RequestMethod
                         , t3Info.RequestExecTime
                         , t3Info.RequestBytesIn
                         , t3Info.RequestBytesOut
                         , t3Info.RequestIsSucces
                         , t3Info.RequestType
                         , t3Info.RequestUrl
                         , t3Info.RequestUrlTranslated
                         , t3Info.RequestHostName
                         , t3Info.RequestHostIP
                         );
                    sw.WriteLine(line);
                    sw.Close();
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
