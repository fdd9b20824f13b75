/*
 * Cancels a signer change by restoring the saved old certificate as the current one and clearing
 * the old and new slots. With no old certificate saved, nothing changes and success is still
 * reported.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class DiscardNewSigner : APeldavikCommand
    {
        public DiscardNewSigner()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            ClientData clientData = AppServer.clientData;

            // 旧署名者が設定されている場合
            if (clientData.oldCertificate != null)
            {
                // 新署名者を破棄し、旧署名者に戻す
                clientData.certificate = clientData.oldCertificate;
                clientData.oldCertificate = null;
                clientData.newCertificate = null;
            }

            list[0].status = CallData.STATUS_TRUE;
            return list;
        }
    }
}
