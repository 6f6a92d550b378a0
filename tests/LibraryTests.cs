/*
 * Tests for the logging and serialization helpers. Test parallelization is turned off for the
 * assembly because these tests and the ajax tests share the day's log file, the flag file and
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AjaxPro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public class LibraryTests
    {
        public static string TodaysLog()
        {
            // The file name uses the local date, e.g. Log/Log_20240131.txt under the base
            // directory, and a missing file reads as empty text.
            string file = AppDomain.CurrentDomain.BaseDirectory + "Log/Log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public void LogAppendsTitleTimeAndTextToTheDaysFile()
        {
            Log log = new Log();
            log.AddText("first ");
            log.AddLine("entry " + Guid.NewGuid());
            log.AddEnd("测试");
            // Expects the title, a full-width colon, the timestamp, two spaces and dashes on one
            // line, then the added text; the pattern is unanchored, so earlier entries may come
            // before it.
            Assert.Matches("测试：\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d  ----------\r\nfirst entry [0-9a-f-]{36}\r\n", TodaysLog());
        }

        [Fact]
        public void SerializesAnObjectToAFileAndEmptiesAFolder()
        {
            string file = Path.Combine(SerializeHelper.SerializeRootPath(), "list.bin");
            SerializeHelper.Serialize(file, new List<string> { "a", "b" });
            Assert.Equal(new List<string> { "a", "b" }, SerializeHelper.DeSerialize(file));

            DirectoryInfo folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            File.WriteAllText(Path.Combine(folder.FullName, "a.txt"), "a");
            SerializeHelper.DeletePath(folder);
            // DeletePath is expected to remove the contents but keep the folder itself.
            Assert.True(folder.Exists);
            Assert.Empty(folder.GetFileSystemInfos());
        }
    }
}
