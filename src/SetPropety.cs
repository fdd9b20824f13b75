/*
 * Stores each key/value pair from args.list into the shared clientData.keyValues store read by
 * GetPropety, replacing any existing value for the key; status is always "true".
 */
using System.Collections.Generic;

namespace QuavoNor {
    /// <summary>
    /// プロパティの内容のセットを行う。
    /// </summary>
    class SetPropety : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SetPropety() {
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

            // プロパティを設定
            foreach (var item in args.list) {
                // Remove then Add overwrites an existing entry, so a key repeated within one
                // request ends with its last value.
                if (clientData.keyValues.TryGetValue(item.key, out value)) {
                    // 設定済みなら先に削除
                    clientData.keyValues.Remove(item.key);
                    clientData.keyValues.Add(item.key, item.val);
                }
                else {
                    clientData.keyValues.Add(item.key, item.val);
                }
            }

            ret[0].status = "true";

            return ret;
        }
    }    // class SetPropety()
}
