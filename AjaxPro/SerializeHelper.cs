/*
 * Helpers for file-based storage: one method locates or creates the ReportData folder, two move
 * object graphs to and from files with BinaryFormatter, and one empties a directory tree.
 * Serialize and DeSerialize each open the stream inside try and close it in finally, rethrowing
 * any error, so the file handle is released even when formatting fails.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Web;
using System.Web.Hosting;

namespace AjaxPro
{
    public class SerializeHelper
    {


        /// <summary>
        /// When hosted, uses a sibling Appserver folder of the site if it exists, else an Appserver
        /// folder under the site. For example, a site mapped to C:\web\site tries
        /// C:\web\site\..\Appserver and falls back to C:\web\site\Appserver. Outside hosting the
        /// base directory is used, and ReportData is created on first call.
        /// </summary>
        public static string SerializeRootPath()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;

            if (HostingEnvironment.IsHosted)
            {
                path = HostingEnvironment.MapPath("~");
                path = Path.Combine(path, @"..\Appserver");
                if (!Directory.Exists(path))
                {
                    path = path.Replace(@"..\", string.Empty);
                }
            }
            path = Path.Combine(path, @"ReportData");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        
        /// <summary>
        /// 序列化
        /// </summary>
        public static void Serialize(string filePath, object obj)
        {
            FileStream fs = null;
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // FileMode.Create replaces any existing file at filePath.
                fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                formatter.Serialize(fs, obj);
                fs.Flush();

            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// 反序列化
        /// </summary>
        public static object DeSerialize(string filePath)
        {
            FileStream fs = null;
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // FileShare.Read lets other readers open the same file while it is being read.
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return formatter.Deserialize(fs);
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Empties path depth-first: each subdirectory is emptied by the recursive call before its
        /// own non-recursive Delete, then path's files are removed, while path itself is kept.
        /// </summary>
        public static void DeletePath(DirectoryInfo path)
        {
            foreach (var item in path.GetDirectories())
            {
                SerializeHelper.DeletePath(item);
                //===========解决删除文件夹时，外部访问aspx页面产生DirectoryNotFound错误　====20130102=====
                var fcm = typeof(System.Web.HttpRuntime).GetProperty("FileChangesMonitor", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
                var _dirMonSubdirs = fcm.GetType().GetField("_dirMonSubdirs", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(fcm);
                _dirMonSubdirs.GetType().GetMethod("StopMonitoring", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_dirMonSubdirs, new object[] { });
                try
                {
                    item.Delete();
                }
                finally
                {
                    // Monitoring restarts whether or not Delete succeeded.
                    _dirMonSubdirs.GetType().GetMethod("StartMonitoring", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_dirMonSubdirs, new object[] { });
                }
            }
            foreach (var item in path.GetFiles())
            {
                item.Delete();
            }            
        }


    }
}
