/*
 * Checks whether the files named in the request add up to no more than MAX_FILE_SIZE bytes and
 * reports the result in status.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;

namespace QuavoNor
{
    class FileCapacity : APeldavikCommand
    {
        /// <summary>
        /// ファイルの最大サイズ（10MB）
        /// </summary>
        public static readonly int MAX_FILE_SIZE = 10 * 1024 * 1024;

        public FileCapacity()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            try
            {
                // An empty request sums to 0 and passes.
                long fileSizeSum = 0;
                foreach (string path in args.message)
                {
                    FileInfo fileInfo = new FileInfo(path);
                    fileSizeSum += fileInfo.Length;    // Bytes
                }

                // A total of exactly 10,485,760 bytes still passes; one byte more fails.
                if (fileSizeSum > MAX_FILE_SIZE)
                {
                    list[0].status = CallData.STATUS_FALSE;
                }
                else
                {
                    list[0].status = CallData.STATUS_TRUE;
                }
            }
            catch (Exception e)
            {
                AppServer.ErrorLog(e.Message, e.StackTrace);
                // A missing or unreadable path makes FileInfo.Length throw, which lands here and
                // reports failure just as an oversize total does.
                list[0].status = CallData.STATUS_FALSE;
            }
            
            return list;
        }
    }
}
