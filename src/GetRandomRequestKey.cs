/*
 * Returns the request key stored by RandomSign in message[0]; args.message needs at least one
 * element, and status is true even when no key exists yet.
 */
namespace QuavoNor {
    using System.Collections.Generic;

    internal class GetRandomRequestKey : APeldavikCommand {

        public GetRandomRequestKey() {
        }

        public override List<CallData> exec(CallData args) {
            var callDatas = new List<CallData>() { args };
            callDatas[0].message[0] = AppServer.clientData.randomRequestKey;
            callDatas[0].status = "true";
            return callDatas;
        }
    }
}
