/*
 * Base class for commands; subclasses turn one request CallData into a list of response CallData.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SuperSocket.WebSocket;

namespace QuavoNor
{
    /// <summary>
    /// コマンド抽象クラス
    /// </summary>
    abstract class APeldavikCommand : IPeldavikCommand
    {
        public abstract List<CallData> exec(CallData args);
    }

}
