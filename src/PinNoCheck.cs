/*
 * Answers whether a PIN is currently held, giving the answer only through status.
 */
namespace QuavoNor {
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography.X509Certificates;

    internal class PinNoCheck : APeldavikCommand {

        public PinNoCheck() {
        }

        public override List<CallData> exec(CallData args) {
            List<CallData> callDatas = new List<CallData>();
            callDatas.Add(args);
            var clientData = AppServer.clientData;
            // In IC card mode with a card available, an invalid card session gives false even when
            // HasPinNo is true; otherwise HasPinNo alone decides. For example, useICCard true with
            // eSignAvailable false skips the session check.
            if (clientData.useICCard && clientData.eSignAvailable) {
                // ICカード利用を考慮して、ICカードのセッションが有効であるか確認するメソッドを追加
                if (AppServer.icCard.IsValidSession() && CryptographyUtil.HasPinNo(clientData)) {
                    callDatas[0].status = "true";
                } else {
                    callDatas[0].status = "false";
                }
            } else {
                if (CryptographyUtil.HasPinNo(clientData)) {
                    callDatas[0].status = "true";
                } else {
                    callDatas[0].status = "false";
                }
            }
            return callDatas;
        }
    }
}
