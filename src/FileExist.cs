/*
 * Reports true only when every path in the request names an existing file; an empty request
 * reports true.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class FileExist : APeldavikCommand
    {
        public FileExist()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            list[0].command = args.command;

            int noMatchCount = 0;
            foreach (String item in args.message)
            {
                // File.Exists returns false instead of throwing for null or invalid paths, so such
                // entries count as missing.
                if (!System.IO.File.Exists(item))
                {
                    noMatchCount++;
                }
            }

            if (noMatchCount == 0)
            {
                list[0].status = CallData.STATUS_TRUE;
            }
            else
            {
                list[0].status = CallData.STATUS_FALSE;
            }

            return list;
        }
    }
}
