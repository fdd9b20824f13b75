/*
 * Builds a small PRICE XML document from the planned price in message[0] and the base price in
 * message[1]. It signs the document like the bid document unless the priceDocSkipSign setting is
 * on, then encrypts it with clientData.commonKey. The Base64 ciphertext comes back as the only
 * element of message, and the document reads <?xml version="1.0"
 * encoding="UTF-8"?><PRICE><PROVISIONALPRICE>p</PROVISIONALPRICE><STANDARDPRICE>b</STANDARDPRICE></PRICE>.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace QuavoNor {
    /// <summary>
    /// 予定価格XML文書の署名＆暗号化を行う。
    /// </summary>
    class PriceSignAndEncrypt : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PriceSignAndEncrypt() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>();
            ret.Add(args);

            // 引数を取得
            string p_amt = args.message[0]; // 予定価格
            // message must hold at least two entries. Both are read before the try, so a shorter
            // array is not handled by the catch below.
            string b_amt = args.message[1]; // 基準価格
            AppServer.DebugLog("[引数]予定価格[" + p_amt + "] 基準価格[" + b_amt + "]");

            try {
                // 予定価格XMLを作成
                XmlDocument priceDocument = new XmlDocument();
                ClientData clientData = AppServer.clientData;

                // XML宣言のを挿入。
                XmlDeclaration declaration = priceDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlElement root = priceDocument.DocumentElement;
                // The document is still empty, so root is null, and InsertBefore with a null
                // reference appends the declaration as the first node.
                priceDocument.InsertBefore(declaration, root);

                // ここから内容の記載。
                XmlElement priceRoot = priceDocument.CreateElement("PRICE");
                priceDocument.AppendChild(priceRoot);

                // 予定価格 を追記
                XmlElement provisionalPriceElement = priceDocument.CreateElement("PROVISIONALPRICE");
                provisionalPriceElement.InnerText = p_amt;
                priceRoot.AppendChild(provisionalPriceElement);

                // 基準価格 を追記
                XmlElement standardPriceElement = priceDocument.CreateElement("STANDARDPRICE");
                standardPriceElement.InnerText = b_amt;
                priceRoot.AppendChild(standardPriceElement);

                // 作成したXML文書を確認
                AppServer.DebugLog("[priceDocument]" + priceDocument.OuterXml);

                // XML文書に署名
                byte[] encData;
                // With priceDocSkipSign on, the UTF-8 XML text itself is encrypted and the result
                // carries no signature.
                if (QuavoNor.Properties.Settings.Default.priceDocSkipSign) {
                    encData = CryptographyUtil.Encrypt(Encoding.UTF8.GetBytes(priceDocument.OuterXml), clientData.commonKey);
                }
                else {
                    byte[] signData;
                    if (clientData.useICCard) {
                        signData = CryptographyUtil.SignForPKCS11(priceDocument, clientData);
                        encData = CryptographyUtil.Encrypt(signData, clientData.commonKey);
                    }
                    else {
                        signData = CryptographyUtil.SignForPKCS12(priceDocument, clientData);
                        encData = CryptographyUtil.Encrypt(signData, clientData.commonKey);
                    }
                }

                // 暗号化したやつを返す
                string encResult = Convert.ToBase64String(encData);
                AppServer.DebugLog("[Result]" + encResult);

                // The response message is replaced by a one-element array, dropping the echoed
                // base price.
                ret[0].message = new string[]
                {
                    encResult,
                };
            }
            catch (Exception ex) {
                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                // On failure the original array stays in place, with only its first entry cleared.
                ret[0].message[0] = string.Empty;
            }

            return ret;
        }

    }    // class PriceSignAndEncrypt()
}
