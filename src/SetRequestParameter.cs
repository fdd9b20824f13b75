/*
 * Copies each key/value pair from args.list into AppServer.clientData.requestParameter,
 * overwriting existing keys; the RequestParameterClear command empties the same collection. Status
 * is always "true".
 */
using System;
using System.Collections.Generic;

namespace QuavoNor {
    /// <summary>
    /// リクエストパラメータのセットを行う。
    /// </summary>
    class SetRequestParameter : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SetRequestParameter() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>();
            ret.Add(args);

            var requestParameter = AppServer.clientData.requestParameter;

            foreach (var item in args.list) {
                String value;
                // Remove followed by Add overwrites the old entry, so a key listed twice in one
                // request keeps its last value.
                if (requestParameter.TryGetValue(item.key, out value)) {
                    requestParameter.Remove(item.key);
                    requestParameter.Add(item.key, item.val);
                }
                else {
                    requestParameter.Add(item.key, item.val);
                }

            }

            ret[0].status = "true";
            return ret;
        }
    }
}
