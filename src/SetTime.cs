/*
 * Records how far the server clock, sent in milliseconds as message[0], is ahead of the local UTC
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Windows.Forms;

namespace QuavoNor
{
    class SetTime : APeldavikCommand
    {
        public SetTime()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            ClientData clientData = AppServer.clientData;

            // サーバ時間を設定する
            long serverTimeMilli = long.Parse(args.message[0]);

            long clientTimeMilli = getUnixTime();
            // Example: server 10,000 and local 9,750 give a bias of 250. The difference is cast to
            // int, so it has to stay within the int range.
            clientData.timeBias = (int)(serverTimeMilli - clientTimeMilli);

            list[0].status = CallData.STATUS_TRUE;

            return list;
        }

        private long getUnixTime()
        {
            // Milliseconds are counted from the Unix epoch against UtcNow, so the local time zone
            // has no effect.
            var baseDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            //ミリ秒単位で差を比較
            return (long)(System.DateTime.UtcNow - baseDate).TotalMilliseconds;
        }
    }
}
