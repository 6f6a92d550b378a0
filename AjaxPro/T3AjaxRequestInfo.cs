/*
 * Data holder for one request's record; of the code here, only AjaxHandler.WriteScript sets a
 * property, RequestBytesOut.
 */
using System;

namespace AjaxPro
{
    /// <summary>
    /// T3的请求信息: what T3AjaxRequestHelper records of one request.
    /// </summary>
    public class T3AjaxRequestInfo
    {
        public DateTime RequestTime { get; set; }
        public string RequestMethod { get; set; }
        public int RequestExecTime { get; set; }
        public int RequestBytesIn { get; set; }
        /// <summary>
        /// For a type script this is the UTF-8 byte length of the script text.
        /// </summary>
        public int RequestBytesOut { get; set; }
        public bool RequestIsSucces { get; set; }
        public string RequestType { get; set; }
        public string RequestUrl { get; set; }
        public string RequestUrlTranslated { get; set; }
        public string RequestHostName { get; set; }
        public string RequestHostIP { get; set; }
    }
}
