/*
 * Appends every path in the request to the shared file name list without checking for duplicates
 * or existence. It replies with the new total in message[0], so the request needs at least one
 * entry.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class FileAdd : APeldavikCommand
    {
        public FileAdd()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            ClientData clientData = AppServer.clientData;
            foreach (string path in args.message)
            {
                clientData.fileNameList.Add(path);
            }

            list[0].status = CallData.STATUS_TRUE;
            list[0].message[0] = "FileCount:" + clientData.fileNameList.Count;
            return list;
        }
    }
}
