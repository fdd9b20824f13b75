/*
 * Promotes the pending new signer to the active certificate when an old certificate is held,
 * disposing the old one and clearing both slots. With no old certificate it changes nothing, and
 * it reports status true in both cases.
 */
namespace QuavoNor {
    using System.Collections.Generic;

    internal class DiscardOldAndSetNewSigner : APeldavikCommand {

        public DiscardOldAndSetNewSigner() {
        }

        public override List<CallData> exec(CallData args) {
            var callDatas = new List<CallData>() { args };
            var clientData = AppServer.clientData;
            if (clientData.oldCertificate != null) {
                clientData.certificate = clientData.newCertificate;
                clientData.oldCertificate.Dispose();
                clientData.oldCertificate = null;
                clientData.newCertificate = null;
            }
            callDatas[0].status = "true";
            return callDatas;
        }
    }
}
