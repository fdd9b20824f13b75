/*
 * Decodes a Base64, UTF-8 XML bid document from message[0], fills in its attachment and BID
 * section, signs it and encrypts it, and returns the Base64 ciphertext in message[0]. exec does
 * the decoding, the optional ZIP embedding and the sign-then-encrypt step. It signs with PKCS#11
 * when clientData.useICCard is set and with PKCS#12 otherwise, and it encrypts with
 * clientData.commonKey. SetBid must run before signing, because it rewrites the BID element that
 * the signature has to cover. SetBid also leaves an HMAC-SHA512 hex string in
 * AppServer.clientData.bidHashValue, which the GetHashValue command hands back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace QuavoNor {
    /// <summary>
    /// 入札書提出XMLの署名＆暗号化を行う。
    /// </summary>
    class BidSignAndEncrypt : APeldavikCommand {
        /// <summary>
        /// Prefixed to a three-digit return code to form the error code, e.g. "103" + "001" gives
        /// "103001".
        /// </summary>
        private readonly string programID = "103";
        private readonly string errmsg = "電子署名に失敗しました。";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public BidSignAndEncrypt() {

        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            // The request object itself is reused as the response, and its message[0] is
            // overwritten with the result.
            var ret = new List<CallData>();
            ret.Add(args);

            // An empty payload is rejected before any decoding. The error response is inserted
            // ahead of the echoed request, so the caller gets [error, request] with request.status
            // set to "false".
            if(args.message[0].Length <=0) {
                var retCode = "001";
                var message = "署名対象のXML文書が設定されていません。";
                var errCode = programID + retCode;

                AppServer.DebugLog(message);

                args.message[0] = String.Empty;
                ret[0].status = "false";

                ret.Insert(0, AppServer.createErrorResponse(args.command, errmsg, errCode, message));
                return ret;
            }

            try {
                // message[0] carries Base64 of UTF-8 XML text. Malformed Base64 or XML throws here
                // and falls to the catch, which returns an empty message[0].
                string value = Encoding.UTF8.GetString(Convert.FromBase64String(args.message[0]));
                AppServer.DebugLog("[デコード]" + value);

                ClientData clientData = AppServer.clientData;

                // 入力画面から来たXML文書を取得。
                XmlDocument document = new XmlDocument();
                document.LoadXml(value);

                // Attached files are zipped together and the Base64 image is written into
                // /DOCUMENT/ATTACHFILE/DATA, so the attachment is covered by the signature. With
                // no files, that node is left as received.
                if (clientData.fileNameList.Count > 0) {
                    // 添付ファイルあり
                    byte[] zipData = CryptographyUtil.Zip(clientData.fileNameList);
                    AppServer.InfoLog("[ZIPサイズ]" + zipData.Length + ":" + clientData.fileNameList.Count);
                    // An oversize archive throws, and the catch below turns that into an empty
                    // result instead of a signed document.
                    if (zipData.Length > CryptographyUtil.MAX_COMPRESSED_FILE_SIZE) {
                        throw new Exception("圧縮したZIPイメージのサイズが最大値を超えています。(" + zipData.Length + ")");
                    }
                    string zipImage = Convert.ToBase64String(zipData);
                    AppServer.DebugLog("[ZipImage]" + zipImage);
                    // When files are attached, the document must contain this path;
                    // SelectSingleNode returns null otherwise and the assignment throws.
                    document.SelectSingleNode("/DOCUMENT/ATTACHFILE/DATA").InnerText = zipImage;
                }

                // BIDタグ部分を埋める。
                SetBid(document, clientData.timeBias);
                AppServer.DebugLog("[<BID>オブジェクト追加後]" + document.OuterXml);

                byte[] signData;
                // The same finished document is signed either through the IC card (PKCS#11) or
                // through a PKCS#12 credential, both taken from clientData.
                if (clientData.useICCard) {
                    signData = CryptographyUtil.SignForPKCS11(document, clientData);
                } else {
                    signData = CryptographyUtil.SignForPKCS12(document, clientData);
                }

                // Encryption is applied to the signed bytes, so the signed document is only
                // recovered after decryption.
                byte[] encData = CryptographyUtil.Encrypt(signData, clientData.commonKey);

                // 暗号化したやつを返す
                string encResult = Convert.ToBase64String(encData);
                AppServer.DebugLog("[Result]" + encResult);

                ret[0].message[0] = encResult;
            }
            catch (Exception ex) {
                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                ret[0].message[0] = string.Empty;
            }

            return ret;
        }

        /// <summary>
        /// BIDタグを設定する。
        /// </summary>
        /// <param name="xmlDocument">[I] クラ通信XML</param>
        /// <param name="timeBias">[I] サーバー・クライアント間の時差</param>
        private void SetBid(XmlDocument xmlDocument, int timeBias) {
            // 古いBIDタグの子(BIDGOODS &  HASHKEYDATA)を削除する。
            var bidNode = xmlDocument.SelectSingleNode("/DOCUMENT/BID");
            // ChildNodes is a live list, so each loop below copies it with ToList first; otherwise
            // RemoveChild would shift the collection being enumerated.
            XmlNodeList childNodeList = bidNode.ChildNodes;

            // BIDタグの中身を削除。
            foreach (XmlNode childNode in childNodeList.Cast<XmlNode>().ToList()) {
                // Only old BIDGOODS children are dropped here, and other children of BID stay in
                // place.
                if (childNode.Name == "BIDGOODS") {
                    bidNode.RemoveChild(childNode);
                }
            }

            // goodsNoList drives the count, and the other lists are read at the same index i, so
            // bidCountList, goodsNameList and bidPriceList must be at least as long. An empty
            // count leaves the count attribute off. Each new BIDGOODS is appended after the
            // remaining children.
            for (int i = 0; i < AppServer.clientData.goodsNoList.Count; ++i) {
                XmlElement bidgoods = xmlDocument.CreateElement("BIDGOODS");
                if(AppServer.clientData.bidCountList[i] != string.Empty) {
                    bidgoods.SetAttribute("count", AppServer.clientData.bidCountList[i]);
                }
                bidgoods.SetAttribute("name", AppServer.clientData.goodsNameList[i]);
                bidgoods.SetAttribute("no", AppServer.clientData.goodsNoList[i]);
                bidgoods.SetAttribute("price", AppServer.clientData.bidPriceList[i]);
                bidNode.AppendChild(bidgoods);
            }

            byte[] hashKey;


            // 現在時間確認
            DateTime now = DateTime.Now;
            // timeBias is read as milliseconds and added to local time, e.g. a bias of 1500 moves
            // the stamp forward by 1.5 seconds.
            TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, timeBias);
            now = now + timeSpan;

            // HashKeyを生成
            using (var memory = new MemoryStream(128)) {
                using (var rng = new RNGCryptoServiceProvider()) {
                    // 現在時間を：付き文字列で書き込み、
                    // 続けて64バイトの乱数を書き込む。
                    byte[] timedata = Encoding.ASCII.GetBytes(now.ToString("yyyyMMddHHmmssffff") + ":");
                    memory.Write(timedata, 0, timedata.Length);
                    byte[] random = new byte[64];
                    rng.GetBytes(random);
                    memory.Write(random, 0, random.Length);

                    hashKey = memory.ToArray();
                }
            }

            // 現在日時と乱数を結合したHashKeyで
            // HMACSHA512のハッシュ値を計算する。

            // 絶対データ
            byte[] data = Encoding.UTF8.GetBytes(AppServer.clientData.bidHashOrigin);

            // ハッシュ処理。
            HMACSHA512 hmac = new HMACSHA512(hashKey);
            // HMACSHA512 yields 64 bytes, rendered below as 128 lowercase hex characters.
            byte[] sendData = hmac.ComputeHash(data);

            // 入札書提出用 ハッシュ値文字列
            // これを画面側に返して、あとのコマンドで送信する
            AppServer.clientData.bidHashValue = string.Empty;
            foreach (byte item in sendData) {
                AppServer.clientData.bidHashValue += String.Format("{0:x2}", item);
            }
            AppServer.DebugLog("[ハッシュ値]" + AppServer.clientData.bidHashValue);
            // 再度、BIDタグの子(HASHKEYDATA)をループ回して削除する。
            foreach (XmlNode childNode in childNodeList.Cast<XmlNode>().ToList()) {
                if (childNode.Name == "HASHKEYDATA") {
                    bidNode.RemoveChild(childNode);
                }
            }

            // HashKeyをbase64エンコードして
            // BIDタグに埋める。
            var hashKeyDataElement = xmlDocument.CreateElement("HASHKEYDATA");
            // The key, not the digest, goes into the document as Base64; the digest is only kept
            // in bidHashValue.
            hashKeyDataElement.InnerText = Convert.ToBase64String(hashKey);
            bidNode.AppendChild(hashKeyDataElement);
        } // SetBid() end

    }   // class BidSignAndEncrypt()
}
