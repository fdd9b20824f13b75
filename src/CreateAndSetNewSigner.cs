/*
 * Begins a signer change. When an IC card is in use and electronic signing is available, it closes
 * the card session. It then saves the current certificate as the old signer and clears the current
 * and new ones.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class CreateAndSetNewSigner : APeldavikCommand
    {
        public CreateAndSetNewSigner()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            ClientData clientData = AppServer.clientData;
            if (clientData.useICCard && clientData.eSignAvailable)
            {
                AppServer.icCard.CloseSession();
            }

            // 変更開始前の第1署名者を設定されていない場合
            if (clientData.oldCertificate == null)
            {
                // 現在の署名者を旧署名者として退避する
                clientData.oldCertificate = clientData.certificate;
                clientData.newCertificate = null;
                clientData.certificate = null;
            }

            // Success is reported in every case, and a second call before DiscardNewSigner keeps
            // the first signer that was saved.
            list[0].status = CallData.STATUS_TRUE;

            return list;
        }
    }
}
