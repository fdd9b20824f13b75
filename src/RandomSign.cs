/*
 * Signs the server's random session key and stores the Base64 signature as randomRequestKey, which
 * GetRandomRequestKey later returns. The key is wrapped in a small Request XML and signed through
 * the PKCS#11 or the PKCS#12 path, chosen by useICCard. Any failure is logged and reported as
 * status false.
 */
namespace QuavoNor {
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;

    internal class RandomSign : APeldavikCommand {

        public RandomSign() {
        }

        public override List<CallData> exec(CallData args) {
            var callDatas = new List<CallData>();
            callDatas.Add(args);
            try {
                var clientData = AppServer.clientData;

                //***** 署名用XMLを生成し、CSPの秘密キーを利用して署名を生成する。　　　　　　　
                //***** 　＠署名用XMLのルート要素をRequestとする。　　　　　　　　　 *
                //***** 　＠Request要素の子要素である　　　　　　　　 *
                //***** 　 RandomSessionKey要素にランダムセッション鍵をセットする。　　　　*
                //***** （署名要素）　　　*
                var element = "<Request><RandomSessionKey>" + (clientData.randomSessionKey != null ? clientData.randomSessionKey : "") + "</RandomSessionKey></Request>";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(element);
                AppServer.DebugLog("[電文]" + doc.OuterXml);
                var sig = clientData.useICCard ? CryptographyUtil.SignForPKCS11(doc, clientData) : CryptographyUtil.SignForPKCS12(doc, clientData);
                // Assigned only after signing returns, so a failed run leaves the previous key in
                // place.
                clientData.randomRequestKey = System.Convert.ToBase64String(sig);
                AppServer.DebugLog("[randomRequestKey]" + clientData.randomRequestKey);
                callDatas[0].status = "true";
            } catch (Exception ex) {
                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                callDatas[0].status = "false";
            }
            return callDatas;
        }
    }
}
