/*
 * Resets the shared per-bid state: file names, goods and bid lists, both bid hash fields, and the
 * common key, which becomes a fresh 32-byte array of zeros.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class FileClear : APeldavikCommand
    {
        public FileClear()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            ClientData clientData = AppServer.clientData;
            clientData.fileNameList.Clear();
            // A new array is allocated instead of clearing the old one, so any earlier reference
            // to the old key array keeps its contents.
            clientData.commonKey = new byte[32];
            clientData.goodsNoList.Clear();
            clientData.goodsNameList.Clear();
            clientData.bidPriceList.Clear();
            clientData.bidCountList.Clear();
            clientData.bidHashOrigin = null;
            clientData.bidHashValue = null;

            list[0].status = CallData.STATUS_TRUE;
            return list;
        }
    }
}
