/*
 * The contract every command implements: take one CallData and return a list of CallData.
 */
using System.Collections.Generic;

namespace QuavoNor
{
    /// <summary>
    /// すべてのコマンドを実装しなければならない
    /// </summary>
    interface IPeldavikCommand
    {
        List<CallData> exec(CallData args);
    }
}
