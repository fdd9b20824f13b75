/*
 * Closes the shared PIN dialog form if one exists and is not yet disposed, and always reports
 * success, so calling it with no dialog open does nothing else.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuavoNor
{
    class PinDialogClose : APeldavikCommand
    {
        public PinDialogClose()
        {
        }

        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            Form pinDialog = AppServer.pinDialogForm;
            if (pinDialog != null)
            {
                if (!pinDialog.IsDisposed)
                {
                    pinDialog.Close();
                }
            }

            list[0].status = CallData.STATUS_TRUE;

            return list;
        }
    }
}
