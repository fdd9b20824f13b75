/*
 * Tests the program's attachment calls through a Page, using files made in Keys.Dir. Existing is a
 * 10-byte file made once when the class loads; Missing is a path that is never created. Calls
 * taking item lists answer per file in the reply's list, in order, and the overall status is false
 * when any file fails.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace QuavoNor.Tests
{
    /// <summary>Attachments: existence, the list, count, size and names.</summary>
    public class FileTests
    {
        private static readonly string Existing = Write("a.txt", 10);
        private static readonly string Missing = Path.Combine(Keys.Dir, "missing.txt");

        /// <summary>
        /// SetLength gives a file of the requested size without writing any data.
        /// </summary>
        private static string Write(string name, long size)
        {
            string path = Path.Combine(Keys.Dir, name);
            using (FileStream file = File.Create(path))
            {
                file.SetLength(size);
            }
            return path;
        }

        [Fact]
        public void IsFileExistAndFileExists_AnswerPerFile()
        {
            using (Page page = new Page())
            {
                // All paths must exist for true; one missing path among them gives false.
                Assert.Equal("true", page.Call("isFileExist", Existing, Existing).status);
                Assert.Equal("false", page.Call("isFileExist", Existing, Missing).status);

                CallData reply = page.Call("fileExists", new[] { "" }, Page.Item(Existing), Page.Item(Missing));
                Assert.Equal("false", reply.status);
                Assert.Equal(new[] { "true", "false" }, reply.list.Select(i => i.val));
            }
        }

        [Fact]
        public void AddFileCounts_AndClearEmptiesAttachmentsAndBids()
        {
            using (Page page = new Page())
            {
                page.Call("clear", "");
                // FileCount is a running total over calls, and the same file added again is
                // counted each time: 1, then 1 + 2 = 3.
                Assert.Equal("FileCount:1", page.Call("addFile", Existing).message[0]);
                Assert.Equal("FileCount:3", page.Call("addFile", Existing, Existing).message[0]);
                page.Call("addBid", "1", "机", "1000", "2");

                // clear must empty the file and goods lists, drop the bid hash and reset commonKey
                // to a 32-byte array.
                Assert.Equal("true", page.Call("clear", "").status);
                ClientData data = AppServer.clientData;
                Assert.Empty(data.fileNameList);
                Assert.Empty(data.goodsNoList);
                Assert.Null(data.bidHashOrigin);
                Assert.Equal(new byte[32], data.commonKey);
            }
        }

        [Fact]
        public void FileCountAndSize_HaveTheirLimits()
        {
            using (Page page = new Page())
            {
                // The file count limit is 20: twenty copies pass, twenty-one fail.
                Assert.Equal("true", page.Call("check_file_file_count", Enumerable.Repeat(Existing, 20).ToArray()).status);
                Assert.Equal("false", page.Call("check_file_file_count", Enumerable.Repeat(Existing, 21).ToArray()).status);

                // 10 MiB (10,485,760 bytes) alone passes, but adding the 10-byte file exceeds the
                // limit, so the limit applies to the total; a missing file also fails.
                string tenMegabytes = Write("ten.bin", 10 * 1024 * 1024);
                Assert.Equal("true", page.Call("size", tenMegabytes).status);
                Assert.Equal("false", page.Call("size", tenMegabytes, Existing).status);
                Assert.Equal("false", page.Call("size", Missing).status);
            }
        }

        [Fact]
        public void FileNameEncoding_RefusesNamesOutsideShiftJis()
        {
            using (Page page = new Page())
            {
                // Shift JIS encodes the Japanese and ASCII names but not the Hangul one, so only
                // the third item is false.
                CallData reply = page.Call("fileNameEncoding", new[] { "" }, Page.Item("入札書.pdf"), Page.Item("bid.txt"), Page.Item("한국어.txt"));
                Assert.Equal("false", reply.status);
                Assert.Equal(new[] { "true", "true", "false" }, reply.list.Select(i => i.val));
            }
        }
    }
}
