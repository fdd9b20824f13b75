/*
 * Signs each Base64-encoded XML document in the request and writes the Base64 of the signed result
 * back into the same message slot. When an IC card is in use it calls SignForPKCS11, otherwise
 * SignForPKCS12, both with the shared client data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace QuavoNor
{
    class DocSign : APeldavikCommand
    {
        public DocSign()
        {
        }

        /// <summary>
        /// デジタル署名を行う
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public override List<CallData> exec(CallData args)
        {
            var list = new List<CallData>();
            list.Add(args);

            // list[0] is args itself, so each signed result replaces its input entry in place.
            try
            {
                AppServer.InfoLog("[署名対象文書数]" + args.message.Length);
                ClientData clientData = AppServer.clientData;

                // 署名処理は、署名対象文書分だけ処理を行う
                for (int idx = 0; idx < args.message.Length; idx++)
                {
                    // Each entry has to be Base64 of UTF-8 XML; bad Base64 or bad XML throws into
                    // the catch below.
                    string xmlDocument = Encoding.UTF8.GetString(Convert.FromBase64String(args.message[idx]));
                    AppServer.DebugLog("[デコード]" + xmlDocument);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xmlDocument);

                    byte[] resultBytes;
                    if (clientData.useICCard)
                    {
                        resultBytes = CryptographyUtil.SignForPKCS11(doc, clientData);
                    }
                    else
                    {
                        resultBytes = CryptographyUtil.SignForPKCS12(doc, clientData);
                    }

                    string result = Convert.ToBase64String(resultBytes);
                    AppServer.DebugLog("[Result]" + result);
                    list[0].message[idx] = result;
                }
            }
            catch (Exception e)
            {
                AppServer.ErrorLog(e.Message, e.StackTrace);
                // On any failure the error is logged and message[0] is emptied. Entries signed
                // before the failure keep their signed text, later entries keep their input, and
                // status is left as it arrived.
                list[0].message[0] = string.Empty;
            }

            return list;
        }
    }
}
