/*
 * Drops the current signing credentials. For IC-card use it closes the card session when
 * clientData.eSignAvailable is set. It then disposes and clears any loaded certificate and drops
 * AppServer.pinDialogForm, so the next PinDialog command shows the PIN dialog again; status is
 * always "true".
 */
using System.Collections.Generic;

namespace QuavoNor {
    /// <summary>
    /// PINをクリアする。
    /// ・証明書がセットされている場合は、nullをセット
    /// ・ICカードの場合はセッションを切る。
    /// </summary>
    class PinNoClear : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PinNoClear() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>() { args };

            ClientData clientData = AppServer.clientData;

            if (clientData.useICCard == true) {
                // ICカードなら、セッションを切る
                if (clientData.eSignAvailable == true) {
                    // 署名が取得できている時だけセッションをクローズ
                    AppServer.icCard.CloseSession();
                }
            }

            // The null check lets the command run with nothing loaded, and resetting the field
            // keeps a disposed certificate out of clientData.
            if (clientData.certificate != null) {
                clientData.certificate.Dispose();
                clientData.certificate = null;
            }

            AppServer.pinDialogForm = null;

            ret[0].status = "true";
            return ret;
        }

    }    // class PinNoClear()
}
