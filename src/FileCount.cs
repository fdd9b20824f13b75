/*
 * Reports whether the request lists at most MAX_FILE_COUNT entries. It counts only the message
 * strings and does not look at the files.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class FileCount : APeldavikCommand
    {
        /// <summary>
        /// ファイルの最大ファイル数（20個）
        /// </summary>
        public static readonly int MAX_FILE_COUNT = 20;

        public FileCount()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            // Exactly 20 entries pass; 21 fail.
            if (args.message.Length > MAX_FILE_COUNT)
            {
                list[0].status = CallData.STATUS_FALSE;
            }
            else
            {
                list[0].status = CallData.STATUS_TRUE;
            }

            return list;
        }
    }
}
