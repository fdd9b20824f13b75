/*
 * Switches back to the saved old signer: the current certificate moves to newCertificate, the old
 * one becomes current, and oldCertificate stays set. Without a saved old signer nothing changes.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class SetOldSigner : APeldavikCommand
    {
        public SetOldSigner()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            ClientData clientData = AppServer.clientData;
            if (clientData.oldCertificate != null)
            {
                clientData.newCertificate = clientData.certificate;
                clientData.certificate = clientData.oldCertificate;
            }

            list[0].status = CallData.STATUS_TRUE;

            return list;
        }
    }
}
