/*
 * Stores the token from message[0] as the session's random key, unless a key is already stored and
 * the new token is empty or carries an older number after its first colon.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class SetRandom : APeldavikCommand
    {
        public SetRandom()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            // Status is set before the checks, so every early return below also reports success.
            list[0].status = CallData.STATUS_TRUE;

            ClientData clientData = AppServer.clientData;
            if (clientData.randomSessionKey != null)
            {
                if (args.message[0] == string.Empty)
                {
                    // 本人アプリがNOP要求した場合は無視する
                    //（本人アプリが起動直後にNOP要求を発行し、再起動することへの対策）
                    return list;
                }

                long defaultTime = 0;
                long time = 0;

                int idx = clientData.randomSessionKey.IndexOf(':');
                if (0 <= idx)
                {
                    defaultTime = toLong(clientData.randomSessionKey.Substring(idx + 1));
                }

                idx = args.message[0].IndexOf(':');
                if (0 <= idx)
                {
                    time = toLong(args.message[0].Substring(idx + 1));
                }

                // 乱数トークンが古くなる場合
                if (time < defaultTime)
                {
                    return list;
                }
            }

            clientData.randomSessionKey = args.message[0];
            return list;
        }

        /// <summary>
        /// Null or non-numeric text gives 0, so a stored key without a readable number never blocks
        /// a new token.
        /// </summary>
        private static long toLong(string str)
        {
            if (str != null)
            {
                try
                {
                    return long.Parse(str.Trim());
                }
                catch (Exception)
                {
                }
            }
            return 0;
        }
    }
}
