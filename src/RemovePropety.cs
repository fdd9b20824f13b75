/*
 * Deletes each key listed in args.list from the shared clientData.keyValues store used by
 * SetPropety and GetPropety. Keys that are not present are skipped, and status is always "true".
 */
using System.Collections.Generic;

namespace QuavoNor {
    /// <summary>
    /// プロパティの内容 の削除を行う。
    /// </summary>
    class RemovePropety : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RemovePropety() {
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

            // プロパティを検索
            foreach (var item in args.list) {
                // The lookup only decides whether to call Remove; its value is not used.
                if (clientData.keyValues.TryGetValue(item.key, out value)) {
                    // 削除
                    clientData.keyValues.Remove(item.key);
                }
            }

            ret[0].status = "true";

            return ret;
        }
    }    // class RemovePropety()
}
