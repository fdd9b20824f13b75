/*
 * Reports the results of the last VerifyCertificate run as seven strings in a fixed order: the two
 * flags as "true" or "false", then the four distinguished names, then the detail message.
 */
namespace QuavoNor {
    using System.Collections.Generic;

    internal class GetVerifyResult : APeldavikCommand {

        public GetVerifyResult() {
        }

        public override List<CallData> exec(CallData args) {
            var callDatas = new List<CallData>() { args };
            // The whole message array is replaced, so any arguments passed in are dropped; names
            // that were never set come back as null, and status is always true.
            callDatas[0].message = new string[] {
                // Boolean  証明書検証結果
                AppServer.clientData.certificateVerifyResult ? "true" : "false",
                // Boolean　署名検証結果
                AppServer.clientData.signatureVerifyResult ? "true" : "false",
                // String　発行者識別名
                AppServer.clientData.certificateIssuerDN,
                // String　主体者識別名
                AppServer.clientData.certificateSubjectDN,
                // String　認証局発行者識別名
                AppServer.clientData.cACertificateIssuerDN,
                // String　認証局主体者識別名
                AppServer.clientData.cACertificateSubjectDN,
                // String　詳細メッセグ
                AppServer.clientData.verifyMessage
            };
            callDatas[0].status = "true";
            return callDatas;
        }
    }
}
