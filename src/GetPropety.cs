/*
 * Looks up each requested key in the shared clientData.keyValues store filled by SetPropety and
 * writes the stored value into that entry's val. Absent keys get an empty string, and status is
 * always "true".
 */
using System;
using System.Collections.Generic;

namespace QuavoNor {
    /// <summary>
    /// プロパティの内容 の取得を行う。
    /// </summary>
    class GetPropety : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public GetPropety() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>();
            ret.Add(args);

            ret[0].command = args.command;

            ClientData clientData = AppServer.clientData;
            string value = "";

            // プロパティを取得
            foreach (var item in args.list) {
                // A missing key is not an error, so an absent property looks the same as one
                // stored as an empty string.
                if (!clientData.keyValues.TryGetValue(item.key, out value)) {
                    value = String.Empty;
                }
                item.val = value;
            }

            ret[0].status = "true";

            return ret;
        }
    }    // class GetPropety()
}
