/*
 * Handles one command in four steps: decode a Base64 XML document from the first message,
 * optionally embed the zipped attachment files, sign through PKCS#11 or PKCS#12 depending on
 * useICCard, then encrypt with the shared key and return the result Base64-encoded. Any failure is
 * logged and yields an empty message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace QuavoNor
{
    class PresentSignAndEncrypt : APeldavikCommand
    {
        public PresentSignAndEncrypt()
        {

        }

        public override List<CallData> exec(CallData args)
        {
            List<CallData> result = new List<CallData>();
            // The single returned entry comes from args, and its first message is replaced below
            // with either the output or an empty string.
            result.Add(args);
            try
            {
                // Bad Base64, a null message or malformed XML passed to LoadXml all throw and end
                // in the catch, giving an empty result.
                string base64Decode = Encoding.UTF8.GetString(Convert.FromBase64String(args.message[0]));
                AppServer.DebugLog("[デコード]" + base64Decode);
                ClientData clientData = AppServer.clientData;

                System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                xml.LoadXml(base64Decode);

                //圧縮したファイルが設定されていれば
                if(clientData.fileNameList.Count > 0){
                    //添付ファイルを圧縮
                    var inputBytes = CryptographyUtil.Zip(clientData.fileNameList);
                    AppServer.DebugLog("[ZIPサイズ]" + inputBytes.Length + ":[圧縮したファイル数]" + (clientData.fileNameList.Count));

                    //ZIPイメージがMAX制限値を超えた場合は
                    if (inputBytes.Length > CryptographyUtil.MAX_COMPRESSED_FILE_SIZE)
                    {
                        throw new Exception("圧縮したZIPイメージのサイズが最大値を超えています。(" + inputBytes.Length + ")");
                    }
                    //ZIPイメージを BASE64 エンコードして次のXMLノードに設定する。
                    string zipfiledatabase64 = Convert.ToBase64String(inputBytes);
                    // If the document lacks this node, SelectSingleNode returns null and the
                    // assignment throws, which also ends with an empty result.
                    xml.SelectSingleNode("/DOCUMENT/ATTACHFILE/DATA").InnerText = zipfiledatabase64;
                }

                byte[] sign;

                //USBトークン
                if (clientData.useICCard){
                    sign = CryptographyUtil.SignForPKCS11(xml, clientData);
                } else {
                    sign = CryptographyUtil.SignForPKCS12(xml, clientData);
                }

                string messageEncode = Convert.ToBase64String(CryptographyUtil.Encrypt(sign, clientData.commonKey));

                AppServer.DebugLog("[Result]" + messageEncode);
                result[0].message[0] = messageEncode;
            }
            catch (Exception e)
            {
                AppServer.ErrorLog(e.Message, e.StackTrace);
                result[0].message[0] = string.Empty;
            }
            return result;
        }
    }
}
