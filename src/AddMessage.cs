/*
 * Command that returns the incoming request as its only response, with status changed to
 * "norman_end".
 */
using System.Collections.Generic;

namespace QuavoNor
{
    class AddMessage : APeldavikCommand
    {
        public AddMessage()
        {

        }

        public override List<CallData> exec(CallData args)
        {
            List<CallData> resDatas = new List<CallData>() { args };
            resDatas[0].status = "norman_end";

            return resDatas;
        }
    }
}
