using System.Collections.Generic;


namespace QuavoNor {
    /// <summary>
    /// リクエストパラメータのクリアを行う。
    /// </summary>
    class RequestParameterClear : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RequestParameterClear() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>() { args };

            var requestParameter = AppServer.clientData.requestParameter;
            // Clears the shared parameter dictionary in place, so every holder of the same
            // instance sees it empty.
            requestParameter.Clear();

            ret[0].status = "true";
            return ret;
        }
    }
}
