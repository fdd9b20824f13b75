/*
 * Answers a command by setting the caller's own CallData to true or false from the shared
 * clientData.eSignAvailable flag and returning it as the only result.
 */
using System.Collections.Generic;

namespace QuavoNor
{
    /// <summary>
    /// 電子署名が利用可能か（InitICCard の結果）を返す。
    /// </summary>
    class IsESignAvailable : APeldavikCommand
    {
        public IsESignAvailable()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>() { args };
            list[0].status = AppServer.clientData.eSignAvailable ? CallData.STATUS_TRUE : CallData.STATUS_FALSE;
            return list;
        }
    }
}
