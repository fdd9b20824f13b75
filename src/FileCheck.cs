/*
 * Checks each key in the request list for an existing file. It returns a new list pairing every
 * key with a true or false value, plus an overall status.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class FileCheck : APeldavikCommand
    {
        public FileCheck()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            list[0].command = args.command;

            int noMatchCount = 0;
            List<CallDataList> newlist = new List<CallDataList>();
            foreach (CallDataList item in args.list)
            {
                CallDataList newitem = new CallDataList();
                newitem.key = item.key;
                if (System.IO.File.Exists(item.key))
                {
                    newitem.val = CallData.STATUS_TRUE;
                }
                else
                {
                    newitem.val = CallData.STATUS_FALSE;
                    noMatchCount++;
                }
                newlist.Add(newitem);
            }
            // The reply keeps the order and count of the request list, one entry per key,
            // duplicates included.
            list[0].list = newlist.ToArray();

            // The overall status is true only if every file exists, so an empty list reports true.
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
