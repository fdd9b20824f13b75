using System.Collections.Generic;

namespace QuavoNor {
    /// <summary>
    /// 入札書提出XMLのハッシュ値の取得を行う。
    /// </summary>
    class GetHashValue : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public GetHashValue() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>() { args };

            // Returns the hash set by the last BidSignAndEncrypt; empty or null if none has run.
            ret[0].message[0] = AppServer.clientData.bidHashValue;

            ret[0].status = "true";
            return ret;
        }
    }
}
