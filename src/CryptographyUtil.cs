/*
 * Packs files into a ZIP whose entries are rewritten to carry data descriptors, signs an XML
 * document into a SignedDocument wrapper, and encrypts bytes with a freshly generated AES key. Zip
 * builds the archive in memory and hands it to AddDataDescriptor, which moves headers and offsets
 * to make room for a 16-byte descriptor after each entry. SignForPKCS12 lets SignedXml compute the
 * digest with a copy of the certificate's private key, then rewrites the Reference and calls
 * ReSignature to sign the changed SignedInfo again. SignForPKCS11 builds SignedInfo as text,
 * hashes its canonical form, wraps the hash with CreateDigestInfo and has AppServer.icCard produce
 * the signature value. Both signing paths first call HasPinNo and open a PinDialog when no
 * certificate with a serial number is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace QuavoNor
{
    public static class CryptographyUtil
    {
        /// <summary>
        /// 圧縮可能な最大ファイルサイズ
        /// </summary>
        public static readonly int MAX_COMPRESSED_FILE_SIZE = 10 * 1024 * 1024;

        /// <summary>
        /// DigestInfoのHashアルゴリズム識別子(SHA-256)
        /// </summary>
        public static readonly byte[] DIGEST_ALGORITHM_SHA256 = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

        /// <summary>
        /// DigestInfoのHashアルゴリズム識別子(SHA-512)
        /// </summary>
        public static readonly byte[] DIGEST_ALGORITHM_SHA512 = { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 };

        /// <summary>
        /// 圧縮(入札ファイル用)
        /// </summary>
        /// <param name="filenameList"></param>
        /// <returns></returns>
        public static byte[] Zip(List<string> filenameList)
        {
            // Each path becomes one entry named by its file name alone, so two paths that share a
            // file name give two entries with the same name.
            try
            {
                using (MemoryStream zipData = new MemoryStream())
                {
                    // leaveOpen is false, so disposing the archive also closes zipData;
                    // MemoryStream.ToArray still works on a closed stream.
                    using (ZipArchive zipArchive = new ZipArchive(zipData, ZipArchiveMode.Create, false))
                    {
                        foreach (string fileName in filenameList)
                        {
                            // Each file is opened read-only. A missing or locked file throws out
                            // of Zip, and no archive is returned.
                            using (FileStream upfile = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                            {
                                using (Stream entryStream = zipArchive.CreateEntry(Path.GetFileName(fileName), CompressionLevel.Optimal).Open())
                                {
                                    upfile.CopyTo(entryStream);
                                }
                            }
                        }
                    }
                    // ToArray is read only after the archive's using block has ended, because the
                    // archive writes its central directory and end record when it is disposed;
                    // reading earlier would miss them.
                    return AddDataDescriptor(zipData.ToArray());
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// ZIPファイルにデータ記述子(16byte)を付与する。
        /// </summary>
        /// <param name="zipImage">ZIPファイルバイナリ</param>
        /// <returns></returns>
        public static byte[] AddDataDescriptor(byte[] zipImage)
        {
            // Rewrites the archive so that each entry's CRC and sizes move from the local header
            // into a 16-byte data descriptor placed right after that entry's data, and returns a
            // new array; zipImage itself is changed in place along the way. Example with three
            // entries: the second entry's header moves 16 bytes later, the third moves 32 bytes
            // later and the central directory moves 48 bytes later. At least one entry is needed,
            // because the steps after the local headers read cdfhIndex[0].
            try
            {
                // 処理結果格納用
                byte[] result;

                // LFH(ローカルファイルヘッダ)の位置を格納するリスト
                List<int> lfhIndex = new List<int>();
                int lfhCount = 0;

                // CDFH(中央ディレクトリ)の位置を格納するリスト
                List<int> cdfhIndex = new List<int>();
                int cdfhCount = 0;
                // Stays 0 if no end record is found, so the final copy would then start from the
                // beginning of the image.
                int eocdIndex = 0;

                using (MemoryStream outputZip = new MemoryStream())
                {
                    // ZIP解析
                    for (int idx = 0; idx <= zipImage.Length - 4; idx++)
                    {
                        // Each position is tested for three 4-byte signatures. After a local
                        // header the scan jumps past the header and its data. Central directory
                        // and end records are only recorded, and the scan goes on byte by byte.
                        if (zipImage[idx] == 0x50
                         && zipImage[idx + 1] == 0x4B
                         && zipImage[idx + 2] == 0x03
                         && zipImage[idx + 3] == 0x04)
                        {
                            // LFHのインデックス位置を記録する
                            lfhIndex.Add(idx);
                            // The jump below adds the fixed 30 header bytes, the two 16-bit
                            // lengths at offsets 26 and 28 and the 32-bit compressed size at
                            // offset 18, minus one because the loop's idx++ supplies the last
                            // step. Example: lengths 8 and 0 with 100 compressed bytes at idx 0
                            // give idx 137, then 138, where the next header begins. This relies on
                            // the header holding the real compressed size.
                            lfhCount++;
                            // ファイルデータ中の同じバイト列を拾わないよう、LFHとデータを読み飛ばす
                            idx += 30 + BitConverter.ToUInt16(zipImage, idx + 26) + BitConverter.ToUInt16(zipImage, idx + 28) + BitConverter.ToInt32(zipImage, idx + 18) - 1;
                        }
                        else if (zipImage[idx] == 0x50
                         && zipImage[idx + 1] == 0x4B
                         && zipImage[idx + 2] == 0x01
                         && zipImage[idx + 3] == 0x02)
                        {
                            // CDFHのインデックス位置を記録する
                            cdfhIndex.Add(idx);
                            cdfhCount++;
                        }
                        else if (zipImage[idx] == 0x50
                         && zipImage[idx + 1] == 0x4B
                         && zipImage[idx + 2] == 0x05
                         && zipImage[idx + 3] == 0x06)
                        {
                            // EOCDのインデックス位置を記録する
                            eocdIndex = idx;
                        }
                    }

                    // LFH毎に「汎用目的ビットフラグ」を更新し、データ記述子を付与する
                    for (int idx = 0; idx < lfhCount; idx++)
                    {
                        // LHFヘッダ位置
                        int lfhPos = lfhIndex[idx];

                        // LFHにある汎用目的ビットフラグ (データ記述子あり:0x0008)
                        zipImage[lfhPos + 6] = 0x08;
                        // Both flag bytes are overwritten rather than ORed, so any other flag bits
                        // in the header are cleared and only the data descriptor bit remains.
                        zipImage[lfhPos + 7] = 0x00;

                        // UH部を生成する
                        byte[] uhByteData = new byte[16];
                        // The descriptor is a 4-byte signature followed by the CRC, compressed
                        // size and uncompressed size, copied byte for byte from header offsets 14
                        // to 25. It has to be filled before those bytes are zeroed below.
                        uhByteData[0x00] = 0x50;
                        uhByteData[0x01] = 0x4B;
                        uhByteData[0x02] = 0x07;
                        uhByteData[0x03] = 0x08;
                        uhByteData[0x04] = zipImage[lfhPos + 14]; // crc(4byte)
                        uhByteData[0x05] = zipImage[lfhPos + 15];
                        uhByteData[0x06] = zipImage[lfhPos + 16];
                        uhByteData[0x07] = zipImage[lfhPos + 17];
                        uhByteData[0x08] = zipImage[lfhPos + 18];    // 圧縮サイズ(4byte)
                        uhByteData[0x09] = zipImage[lfhPos + 19];
                        uhByteData[0x0A] = zipImage[lfhPos + 20];
                        uhByteData[0x0B] = zipImage[lfhPos + 21];
                        uhByteData[0x0C] = zipImage[lfhPos + 22];    // 伸張サイズ(4byte)
                        uhByteData[0x0D] = zipImage[lfhPos + 23];
                        uhByteData[0x0E] = zipImage[lfhPos + 24];
                        uhByteData[0x0F] = zipImage[lfhPos + 25];

                        // 既存のcrc、圧縮サイズ、伸張サイズを「0」にする
                        zipImage[lfhPos + 14] = 0x00;
                        // After this the local header no longer states the CRC or sizes, which is
                        // why the descriptor flag was set above.
                        zipImage[lfhPos + 15] = 0x00;
                        zipImage[lfhPos + 16] = 0x00;
                        zipImage[lfhPos + 17] = 0x00;
                        zipImage[lfhPos + 18] = 0x00;
                        zipImage[lfhPos + 19] = 0x00;
                        zipImage[lfhPos + 20] = 0x00;
                        zipImage[lfhPos + 21] = 0x00;
                        zipImage[lfhPos + 22] = 0x00;
                        zipImage[lfhPos + 23] = 0x00;
                        zipImage[lfhPos + 24] = 0x00;
                        zipImage[lfhPos + 25] = 0x00;

                        // LFHのUHデータを追加する
                        if (idx != lfhCount - 1)
                        {
                            // 次の情報位置～次のLFH位置
                            int nextLen = lfhIndex[idx + 1] - lfhPos;
                            // The slice ends where the next header begins, so the descriptor
                            // follows this entry's data. The header was patched in zipImage before
                            // this write, which is why the edits appear in the output.
                            outputZip.Write(zipImage, lfhPos, nextLen);

                            // UHデータを挿入する
                            outputZip.Write(uhByteData, 0, uhByteData.Length);
                        }
                        else
                        {
                            // 次の情報位置～最初のCDFH位置
                            int nextLen = cdfhIndex[0] - lfhPos;
                            // For the last entry the slice ends at the first central directory
                            // header.
                            outputZip.Write(zipImage, lfhPos, nextLen);

                            // UHデータを挿入する
                            outputZip.Write(uhByteData, 0, uhByteData.Length);
                        }
                    }

                    // CDFH毎に、「汎用目的ビットフラグ」を更新する。
                    for (int idx = 0; idx < cdfhCount; idx++)
                    {
                        // CDFHにある汎用目的ビットフラグ (データ記述子あり:0x0008)
                        zipImage[cdfhIndex[idx] + 8] = 0x08;
                        // Central directory headers keep their CRC and sizes; only the flag at
                        // offset 8 and the local header offset at offset 42 change.
                        zipImage[cdfhIndex[idx] + 9] = 0x00;

                        // 先行するLFHそれぞれの後にデータ記述子を挿入した分、LFHの位置をずらす
                        int lfhOffset = BitConverter.ToInt32(zipImage, cdfhIndex[idx] + 42) + 16 * idx;
                        // The shift assumes the idx-th central directory header describes the
                        // idx-th local header, since 16 * idx counts the descriptors inserted
                        // before that header. Example: a stored offset of 300 with idx 2 becomes
                        // 332.
                        Array.Copy(BitConverter.GetBytes(lfhOffset), 0, zipImage, cdfhIndex[idx] + 42, 4);

                        // CDFHを出力する
                        if (idx != cdfhCount - 1)
                        {
                            // 次の情報位置～次のCDFH位置
                            int nextLen = cdfhIndex[idx + 1] - cdfhIndex[idx];
                            // Each directory header is copied up to the start of the next one, so
                            // its name, extra field and comment travel with it unchanged in
                            // length.
                            outputZip.Write(zipImage, cdfhIndex[idx], nextLen);
                        }
                        else
                        {
                            // 次の情報位置～EOCD位置
                            int nextLen = eocdIndex - cdfhIndex[idx];
                            // The last header is copied up to the end record, which is written
                            // separately below.
                            outputZip.Write(zipImage, cdfhIndex[idx], nextLen);
                        }
                    }

                    // EOCDのCDFH位置を更新する
                    int eocdPos = eocdIndex;
                    // The directory now starts after all lfhCount descriptors. Example: a first
                    // directory header at 500 with three entries gives 548, written in
                    // BitConverter's byte order into offset 16 of the end record.
                    int cdfhPos = cdfhIndex[0] + 16 * lfhCount;
                    byte[] cdfhPosByte = BitConverter.GetBytes(cdfhPos);
                    zipImage[eocdPos + 16] = cdfhPosByte[0x00];
                    zipImage[eocdPos + 17] = cdfhPosByte[0x01];
                    zipImage[eocdPos + 18] = cdfhPosByte[0x02];
                    zipImage[eocdPos + 19] = cdfhPosByte[0x03];

                    // EOCDの位置～最終位置
                    int lastLen = zipImage.Length - eocdPos;
                    // The end record and any bytes after it are copied with only the offset
                    // patched. The directory size it records stays valid because the directory
                    // headers keep their length.
                    outputZip.Write(zipImage, eocdPos, lastLen);

                    // 返却用データ
                    result = outputZip.ToArray();
                }

                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// XMLドキュメントをPKCS#12デバイスを使用して署名する
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="clientData"></param>
        /// <returns></returns>
        public static byte[] SignForPKCS12(XmlDocument xmlDocument, ClientData clientData)
        {
            // A missing certificate or serial number opens the PIN dialog. Cancelling it ends
            // signing with an exception, and any other outcome continues with whatever
            // clientData.certificate then holds.
            try
            {
                if (!HasPinNo(clientData))
                {
                    // 暗証番号が未設定であれば、暗証番号を入力する。
                    var list = new PinDialog().exec(new CallData());
                    if (list[0].status == CallData.STATUS_FALSE)
                    {
                        // 暗証番号入力が中止された場合、以下の処理に進まない
                        throw new Exception("電子証明書が読み込まれておりません。");
                    }
                }

                XmlDocument emptySignedData = new XmlDocument();
                // Object is the wrapper's first child. The Signature appended later follows it,
                // and the input document is placed inside Object last.
                emptySignedData.LoadXml("<SignedDocument><Object Id=\"Res0\" MimeType=\"text/xml\" /></SignedDocument>");
                
                // XMLドキュメント全体を署名対象とする。
                SignedXml signedXml = new SignedXml(xmlDocument);
                Reference reference = new Reference();
                reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";
                // URI stays empty for now so SignedXml computes the SHA-512 digest over
                // xmlDocument itself. The Reference attributes are replaced later with a pointer
                // to Res0, while the digest value computed here is kept.
                reference.Uri = "";
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha512";
                signedXml.AddReference(reference);

                // 保持している鍵で署名オブジェクトの初期化
                string strPrivateKey = clientData.certificate.PrivateKey.ToXmlString(true);
                // The private key is exported to XML and imported into a separate provider whose
                // key is not kept in a key container. ToXmlString(true) throws if the
                // certificate's private key cannot be exported.
                RSACryptoServiceProvider rsaPrivate = new RSACryptoServiceProvider(clientData.certificate.PrivateKey.KeySize, new CspParameters(24));
                rsaPrivate.PersistKeyInCsp = false;
                rsaPrivate.FromXmlString(strPrivateKey);
                signedXml.SigningKey = rsaPrivate;

                // RSA鍵長が1024bit以上は、SHA-512を使用
                if (clientData.certificate.PrivateKey.KeySize >= 1024)
                {
                    // ReSignature tests the same private key size, so the SignatureMethod written
                    // here matches the hash that finally gets signed: a 2048-bit key uses SHA-512
                    // and a 512-bit key uses SHA-256.
                    signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
                }
                else
                {
                    signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                }

                // 公開鍵情報を登録
                KeyInfo info = new KeyInfo();
                // KeyInfo carries the certificate together with its subject name and its issuer
                // and serial number pair.
                KeyInfoX509Data x509data = new KeyInfoX509Data(clientData.certificate);
                x509data.AddSubjectName(clientData.certificate.Subject);
                x509data.AddIssuerSerial(clientData.certificate.Issuer, clientData.certificate.SerialNumber);
                info.AddClause(x509data);
                signedXml.KeyInfo = info;

                // 署名オブジェクト生成
                signedXml.ComputeSignature();
                // The SignatureValue computed here covers SignedInfo with the empty URI, and it is
                // replaced below once the Reference has been rewritten.
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                // 業務アブリ側でDataElement相当を追加する
                emptySignedData.DocumentElement.AppendChild(emptySignedData.ImportNode(xmlDigitalSignature, true));

                // 署名ハッシュに対して署名を再度生成し、再度署名値を生成する
                XmlElement referenceElement = (XmlElement)emptySignedData.GetElementsByTagName("Reference").Item(0);

                // 署名文書を判別するため、Id,URIを書き換える
                referenceElement.RemoveAllAttributes();
                // Rewriting URI and Type changes SignedInfo, which is why the signature value has
                // to be computed again.
                referenceElement.SetAttribute("Type", "http://www.w3.org/2000/09/xmldsig#Object");
                referenceElement.SetAttribute("URI", "#xpointer(id('Res0'))");

                // 業務アプリ側でDataElement相当を追加する
                // 一度SignedInfoを取得し、再度XMLドキュメントに登録する。
                XmlDocument docTmp = new XmlDocument();
                XmlNode signedInfo = emptySignedData.GetElementsByTagName("SignedInfo").Item(0);
                // SignedInfo is copied into a document of its own so ReSignature canonicalizes it
                // alone. The copy is taken after the attribute rewrite so that the new URI is what
                // gets signed.
                docTmp.LoadXml(signedInfo.OuterXml);

                AppServer.DebugLog("[reSignedData]" + signedInfo.OuterXml);
                // The Base64 text from ReSignature replaces the value from ComputeSignature, while
                // DigestValue and KeyInfo stay as SignedXml produced them.
                string reText = ReSignature(docTmp, clientData.certificate);
                ((XmlElement)emptySignedData.GetElementsByTagName("SignatureValue").Item(0)).InnerText = reText;

                // 署名対象データを署名文書0に当て込み、XMLドキュメント化する
                XmlNode objectNode = emptySignedData.SelectSingleNode("/SignedDocument/Object");
                XmlNode contentNode = xmlDocument.DocumentElement;
                // The input document is copied into Object only after both signatures are done;
                // its digest was taken from xmlDocument directly by ComputeSignature.
                objectNode.AppendChild(emptySignedData.ImportNode(contentNode, true));

                // Xmlデクラレーション部
                XmlDeclaration xmldecl = emptySignedData.CreateXmlDeclaration("1.0", "UTF-8", null);

                // Xmlドキュメントに【XmlDeclaration】を追加
                XmlElement root = emptySignedData.DocumentElement;
                // The declaration goes before the root so that OuterXml starts with it, and the
                // returned bytes are that text in UTF-8.
                emptySignedData.InsertBefore(xmldecl, root);

                AppServer.DebugLog("[finSignedData]" + emptySignedData.OuterXml);

                // 署名値を返却する
                byte[] result = Encoding.UTF8.GetBytes(emptySignedData.OuterXml);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// XMLドキュメントをPKCS#11デバイスを使用して署名する
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="clientData"></param>
        /// <returns></returns>
        public static byte[] SignForPKCS11(XmlDocument xmlDocument, ClientData clientData)
        {
            // Uses the same PIN check as SignForPKCS12. No private key is read on this path: the
            // hash is formatted by CreateDigestInfo, signed by AppServer.icCard.Sign, and every
            // signature element is built by hand.
            try
            {
                if (!HasPinNo(clientData))
                {
                    // 暗証番号が未設定であれば、暗証番号を入力する。
                    var list = new PinDialog().exec(new CallData());
                    if (list[0].status == CallData.STATUS_FALSE)
                    {
                        // 暗証番号入力が中止された場合、以下の処理に進まない
                        throw new Exception("電子証明書が読み込まれておりません。");
                    }
                }

                // 空署名文書作成
                XmlDocument emptySignedData = new XmlDocument();
                emptySignedData.LoadXml("<SignedDocument><Object Id=\"Res0\" MimeType=\"text/xml\" /></SignedDocument>");

                // XMLドキュメントの正規化処理
                XmlDsigC14NTransform canonMethodTransform = new XmlDsigC14NTransform(true);
                canonMethodTransform.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                // The digest is taken over xmlDocument canonicalized on its own, before the
                // document is placed in Object.
                canonMethodTransform.LoadInput(xmlDocument);

                // 正規化後テキスト
                string strTmp = string.Empty;
                using (MemoryStream msTmp = (MemoryStream)canonMethodTransform.GetOutput(typeof(System.IO.Stream)))
                {
                    using (StreamReader sr = new StreamReader(msTmp))
                    {
                        // StreamReader decodes the canonical bytes as UTF-8 by default, and the
                        // text is encoded back to UTF-8 before hashing, so the hash covers the
                        // canonical output.
                        strTmp = sr.ReadToEnd();
                    }
                }

                AppServer.DebugLog("[XML文書正規化後]" + strTmp);

                // XMLドキュメントのHash化処理(SHA-512)
                string documentDigestValue = string.Empty;
                using (var sha512 = new SHA512Managed())
                {
                    documentDigestValue = Convert.ToBase64String(sha512.ComputeHash(Encoding.UTF8.GetBytes(strTmp)));
                }

                // 初回生成用SignedInfo部作成
                StringBuilder signedInfoBuilder = new StringBuilder();
                // SignedInfo is assembled as text in a fixed order: CanonicalizationMethod,
                // SignatureMethod, then one Reference with its DigestMethod and DigestValue. Any
                // change to this text changes what is signed, because the text is canonicalized
                // and hashed below.
                signedInfoBuilder.Append("<SignedInfo xmlns=\"");
                signedInfoBuilder.Append("http://www.w3.org/2000/09/xmldsig#");
                signedInfoBuilder.Append("\">");

                // CanonicalizationMethod設定
                signedInfoBuilder.Append("<CanonicalizationMethod Algorithm=\"");
                signedInfoBuilder.Append("http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
                signedInfoBuilder.Append("\">");
                signedInfoBuilder.Append("</CanonicalizationMethod>");

                // SignatrueMethod設定
                signedInfoBuilder.Append("<SignatureMethod Algorithm=\"");
                // The algorithm written here depends on the public key size.
                if (clientData.certificate.PublicKey.Key.KeySize >= 1024)
                {
                    signedInfoBuilder.Append("http://www.w3.org/2001/04/xmldsig-more#rsa-sha512");
                }
                else
                {
                    signedInfoBuilder.Append("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                }
                signedInfoBuilder.Append("\">");
                signedInfoBuilder.Append("</SignatureMethod>");

                // XMLドキュメント全体に対して指定したアルゴリズムを通した時のハッシュ値を
                // 文書0に含めるにあたっての文書情報
                signedInfoBuilder.Append("<Reference Type=\"");
                signedInfoBuilder.Append("http://www.w3.org/2000/09/xmldsig#Object"); //オプション
                signedInfoBuilder.Append("\" ");
                signedInfoBuilder.Append("URI=\"#xpointer(id('Res0'))\">");

                // アルゴリズム指定
                signedInfoBuilder.Append("<DigestMethod Algorithm=\"");
                signedInfoBuilder.Append("http://www.w3.org/2001/04/xmlenc#sha512");
                signedInfoBuilder.Append("\">");
                signedInfoBuilder.Append("</DigestMethod>");
                signedInfoBuilder.Append("<DigestValue>");
                signedInfoBuilder.Append(documentDigestValue);
                signedInfoBuilder.Append("</DigestValue>");
                signedInfoBuilder.Append("</Reference>");
                signedInfoBuilder.Append("</SignedInfo>");

                XmlDocument signedInfoDoc = new XmlDocument();
                // Parsing the built string confirms it is well-formed XML; a malformed string
                // throws here.
                signedInfoDoc.LoadXml(signedInfoBuilder.ToString());

                // 作成した「署名対象情報」部分を正規化する
                XmlDsigC14NTransform signedInfoTransform = new XmlDsigC14NTransform(true);
                signedInfoTransform.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                signedInfoTransform.LoadInput(signedInfoDoc);

                // 初回署名用ドキュメントを正規化する
                strTmp = string.Empty;
                using (MemoryStream msTmp = (MemoryStream)signedInfoTransform.GetOutput(typeof(System.IO.Stream)))
                {
                    using (StreamReader sr = new StreamReader(msTmp))
                    {
                        strTmp = sr.ReadToEnd();
                    }
                }

                AppServer.DebugLog("[署名情報正規化後]" + strTmp);

                // ドキュメントのハッシュ化を行い。RSAで署名を行う
                Byte[] digestValue = null;
                Byte[] digestAlgorithm = null;
                // This tests the same key size as the SignatureMethod choice above, so the hash
                // matches the declared algorithm. At 2048 bits both are SHA-512; below 1024 bits
                // both are SHA-256.
                if (clientData.certificate.PublicKey.Key.KeySize >= 1024)
                {
                    using (var sha512 = new SHA512Managed())
                    {
                        digestValue = sha512.ComputeHash(Encoding.UTF8.GetBytes(strTmp));
                    }
                    // The identifier table goes with the hash length: the SHA-512 table for a
                    // 64-byte hash, the SHA-256 table for a 32-byte one. CreateDigestInfo puts the
                    // table in front of the hash, and the card signs the result.
                    digestAlgorithm = DIGEST_ALGORITHM_SHA512;
                }
                else
                {
                    using (var sha = new SHA256Managed())
                    {
                        digestValue = sha.ComputeHash(Encoding.UTF8.GetBytes(strTmp));
                    }
                    digestAlgorithm = DIGEST_ALGORITHM_SHA256;
                }

                // HashのDigestInfoを生成する
                byte[] digestInfo = CreateDigestInfo(digestValue, digestAlgorithm, clientData.certificate);

                // 署名情報を作成
                string signatureValue = Convert.ToBase64String(AppServer.icCard.Sign(digestInfo, clientData.certificate));

                // 署名対象データを署名文書0のObjectに当て込む
                XmlNode objectNode = emptySignedData.SelectSingleNode("/SignedDocument/Object");
                XmlNode documentNode = xmlDocument.DocumentElement;
                // Object receives the input document here. The Signature element is appended after
                // it, so the finished order is Object then Signature, as in SignForPKCS12.
                objectNode.AppendChild(emptySignedData.ImportNode(documentNode, true));

                // 業務アプリ側でDataElement相当を追加する
                // 署名対象テキスト
                XmlDocument signatureDoc = new XmlDocument();
                // The Signature element is made in a separate document with its namespace given by
                // an xmlns attribute. It is then filled with SignedInfo, SignatureValue and
                // KeyInfo in that order.
                XmlElement signature = signatureDoc.CreateElement("Signature");
                signature.SetAttribute("xmlns", "http://www.w3.org/2000/09/xmldsig#");
                signatureDoc.AppendChild(signature);
                {
                    // The SignedInfo copied here is the same document that was canonicalized and
                    // hashed, so the signature value matches it.
                    XmlNode contentNode = signedInfoDoc.DocumentElement;
                    // Signatureの要素として署名済みのContentNodeを追加する
                    signature.AppendChild(signatureDoc.ImportNode(contentNode, true));
                    {
                        // 正規化後に行った署名を書き込む
                        XmlElement eleSigValue = signatureDoc.CreateElement("SignatureValue");
                        eleSigValue.InnerText = signatureValue;
                        signature.AppendChild(eleSigValue);
                        {
                            // 証明書情報等を書き込む
                            XmlElement eleKeyInfo = signatureDoc.CreateElement("KeyInfo");
                            signature.AppendChild(eleKeyInfo);
                            {
                                XmlElement eleX509Data = signatureDoc.CreateElement("X509Data");
                                eleKeyInfo.AppendChild(eleX509Data);
                                {
                                    XmlElement eleX509SubjectName = signatureDoc.CreateElement("X509SubjectName");
                                    eleX509SubjectName.InnerText = clientData.certificate.Subject;
                                    eleX509Data.AppendChild(eleX509SubjectName);
                                    {
                                        XmlElement eleIssuerSerial = signatureDoc.CreateElement("X509IssuerSerial");
                                        eleX509Data.AppendChild(eleIssuerSerial);
                                        {
                                            XmlElement eleX509IssuerName = signatureDoc.CreateElement("X509IssuerName");
                                            eleX509IssuerName.InnerText = clientData.certificate.Issuer;
                                            eleIssuerSerial.AppendChild(eleX509IssuerName);
                                            {
                                                XmlElement eleX509SerialNumber = signatureDoc.CreateElement("X509SerialNumber");
                                                eleX509SerialNumber.InnerText = clientData.certificate.SerialNumber;
                                                eleIssuerSerial.AppendChild(eleX509SerialNumber);

                                                XmlElement eleX509Certificate = signatureDoc.CreateElement("X509Certificate");
                                                // X509Certificate holds the certificate's raw bytes
                                                // in Base64, next to the subject name and the issuer
                                                // and serial number pair.
                                                eleX509Certificate.InnerText = Convert.ToBase64String(clientData.certificate.RawData);
                                                eleX509Data.AppendChild(eleX509Certificate);
                                                AppServer.DebugLog("[署名要素<Signature>]" + signatureDoc.OuterXml);

                                                // 署名要素を署名文書に追加し、XMLドキュメント化する
                                                XmlNode signedDocumentNode = emptySignedData.SelectSingleNode("/SignedDocument");
                                                XmlNode signatureNode = signatureDoc.DocumentElement;
                                                // The finished Signature is imported into the
                                                // wrapper after Object, and the method returns from
                                                // inside these nested blocks.
                                                signedDocumentNode.AppendChild(emptySignedData.ImportNode(signatureNode, true));

                                                // Xmlデクラレーション部
                                                XmlDeclaration xmldecl = emptySignedData.CreateXmlDeclaration("1.0", "UTF-8", null);

                                                // Xmlドキュメントに【XmlDeclaration】を追加
                                                XmlElement root = emptySignedData.DocumentElement;
                                                emptySignedData.InsertBefore(xmldecl, root);

                                                AppServer.DebugLog("[finSignedData]" + emptySignedData.OuterXml);

                                                return Encoding.UTF8.GetBytes(emptySignedData.OuterXml);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 再度テキストを正規化し、SignedInfo部Hash化値に対して署名を行う
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="x509Certificate"></param>
        /// <returns></returns>
        private static string ReSignature(XmlDocument xmlDocument, X509Certificate2 x509Certificate)
        {
            // Canonicalizes the given SignedInfo document and hashes it with SHA-512 for keys of
            // 1024 bits or more, SHA-256 otherwise. It signs that hash with PKCS #1 v1.5 using a
            // copy of the certificate's private key and returns the signature as Base64.
            try
            {
                // 文書を正規化
                XmlDsigC14NTransform canonMethodTransform = new XmlDsigC14NTransform(true);
                canonMethodTransform.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
                canonMethodTransform.LoadInput(xmlDocument);

                // Hash化対象である、正規化後テキスト
                string strSignatureCanonized = string.Empty;
                using (MemoryStream msTmp = (MemoryStream)canonMethodTransform.GetOutput(typeof(System.IO.Stream)))
                {
                    using (StreamReader sr = new StreamReader(msTmp))
                    {
                        strSignatureCanonized = sr.ReadToEnd();
                    }
                }

                AppServer.DebugLog("[正規化後]" + strSignatureCanonized);

                // RSA鍵長が1024bit以上は、SHA-512を使用
                HashAlgorithm hasher = null;
                string strDigestMethod = "";
                if (x509Certificate.PrivateKey.KeySize >= 1024)
                {
                    hasher = new SHA512Managed();
                    strDigestMethod = "SHA512";
                }
                else
                {
                    hasher = new SHA256Managed();
                    strDigestMethod = "SHA256";
                }
                // hasher and strDigestMethod are set in the same branch, so the name later passed
                // to SetHashAlgorithm always matches this hash.
                byte[] hashSignedInfo = hasher.ComputeHash(Encoding.UTF8.GetBytes(strSignatureCanonized));

                // 署名オブジェクト格納部
                string strPrivateKey = x509Certificate.PrivateKey.ToXmlString(true);
                // 公開鍵暗号オブジェクトの初期化
                RSACryptoServiceProvider rsaPrivate = new RSACryptoServiceProvider(2048, new CspParameters(24));
                rsaPrivate.PersistKeyInCsp = false;
                // The 2048 passed to the constructor does not limit the key, because FromXmlString
                // replaces it with the imported key, whatever its size.
                rsaPrivate.FromXmlString(strPrivateKey);
                // ハッシュ化時に用いたハッシュアルゴリズムを変更する場合には判断が必要
                RSAPKCS1SignatureFormatter rsaForm = new RSAPKCS1SignatureFormatter(rsaPrivate);
                rsaForm.SetHashAlgorithm(strDigestMethod);
                // CreateSignature signs the hash computed above and does not hash again.
                string reText = Convert.ToBase64String(rsaForm.CreateSignature(hashSignedInfo));

                AppServer.DebugLog("[新署名値]" + reText);

                return reText;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 署名対象文書を共通鍵で暗号化する
        /// </summary>
        /// <param name="signedData"></param>
        /// <param name="commonKey"></param>
        /// <returns></returns>
        public static byte[] Encrypt(byte[] signedData, byte[] commonKey)
        {
            // Whatever commonKey holds on entry is discarded: the array is filled with random
            // bytes and used as the AES key, so the caller reads the new key from that same array.
            // A 32-byte array matches the 256-bit KeySize. With PKCS7 padding the output grows to
            // the next multiple of 16, adding a full block when the input is already a multiple;
            // for example 100 bytes give 112 and 32 bytes give 48.
            try
            {
                // 共通鍵バイト配列作成
                using (var rgbCrypto = new RNGCryptoServiceProvider())
                {
                    rgbCrypto.GetBytes(commonKey);
                }

                // 暗号化設定クラス作成
                AesManaged crypt = new AesManaged();
                crypt.BlockSize = 128;
                crypt.KeySize = 256;
                crypt.Padding = PaddingMode.PKCS7;
                crypt.Mode = CipherMode.ECB;
                crypt.Key = commonKey;

                // 暗号化実施
                var encryptor = crypt.CreateEncryptor();
                return encryptor.TransformFinalBlock(signedData, 0, signedData.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 暗証番号が設定済みかを判定する
        /// </summary>
        /// <param name="clientData"></param>
        /// <returns></returns>
        public static bool HasPinNo(ClientData clientData)
        {
            // Despite its name, this only checks that a certificate is held and that its serial
            // number differs from the empty string; no PIN is examined.
            if (clientData.certificate != null && clientData.certificate.SerialNumber != string.Empty)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// DigestInfoの生成
        /// </summary>
        /// <param name="H">ハッシュ数字</param>
        /// <param name="T">ハッシュアルゴリズム指定子</param>
        /// <param name="certificate">証明書</param>
        /// <returns>DigestInfo</returns>
        public static byte[] CreateDigestInfo(byte[] H, byte[] T, X509Certificate2 certificate)
        {
            // RSAParametersの取得
            RSAParameters rsaParam = ((RSACryptoServiceProvider)certificate.PublicKey.Key).ExportParameters(false);
            // Builds a block EM of the modulus length: 0x00, 0x01, a run of 0xFF, 0x00, then T and
            // H. It then cuts off everything up to the separator and returns T followed by H.
            // Example: a 2048-bit modulus gives emLen 256; SHA-512 with its 19-byte T gives tLen
            // 83, so PS fills indices 2 to 171, index 172 stays 0x00, T starts at 173, H at 192,
            // and the result is the 83 bytes from 173 onward.
            AppServer.DebugLog("[Modulus]" + Convert.ToBase64String(rsaParam.Modulus));
            // Modulus(n)の長さをemLenとして扱う
            int emLen = rsaParam.Modulus.Length;
            int tLen = T.Length + H.Length;

            // emLenより大きいか判定
            // EMの長さが(emLen - 11)より大きい場合は、エラー
            if (emLen < tLen + 11)
            {
                // The check demands at least 8 bytes of PS plus the three fixed bytes. Example:
                // SHA-512 gives tLen 83, so a modulus shorter than 94 bytes is rejected.
                AppServer.DebugLog("emLenの長さが不正");
                throw new Exception("電子署名に失敗しました。");
            }

            // EMの先頭から末尾までの構成は以下となる
            // EM：0x0001 + PS + 0x00 + T + H

            // EM作成用配列を初期化する
            byte[] EM = new byte[emLen]; // 初期値はすべて「0x00」となっている
            {
                // 文書先頭は、「0x0001」を設定する
                const int WORK_LEN = 2;
                // With WORK_LEN 2 this sets EM[1], while EM[0] keeps its initial 0x00.
                EM[WORK_LEN - 1] = 0x01;
            }

            {
                // PSは、0xffのオクテットで、長さが emLen − 3 − tLen である文字列からなる
                for (int idx = 0x02; idx < emLen - tLen - 3 + 2; idx++)
                {
                    // The loop bound emLen - tLen - 3 + 2 starts PS at index 2 and gives it emLen
                    // - 3 - tLen bytes, leaving exactly one 0x00 before T.
                    EM[idx] = 0xff;
                }
            }

            // PSとTの間の0x00の部分は初期値のまま
            Array.Copy(H, 0, EM, emLen - H.Length, H.Length);

            // H fills the last H.Length bytes and T sits directly before it, so the two are
            // contiguous at the end of EM.
            Array.Copy(T, 0, EM, emLen - tLen, T.Length);

            // 上記までのEMの確認
            string strEmHex = string.Empty;
            // Builds a space-separated two-digit hex dump of EM for the debug log only; it does
            // not affect the result.
            foreach (var octet in EM)
            {
                string chr = Convert.ToString(octet, 16).PadLeft(2, '0');
                strEmHex = strEmHex + " " + chr;
            }
            AppServer.DebugLog("[EM(16進)]" + strEmHex);

            // PS部分と区切りの0x00を読み飛ばす
            int start = 2;
            // The loop stops one byte past the first non-0xFF byte after index 1, which is the
            // 0x00 separator, so start lands on T's first byte. In the example above start becomes
            // 173.
            bool isPadding;
            do
            {
                isPadding = EM[start] == 0xff;
                start++;
            } while (isPadding);

            // T + H 部分を配列に代入する
            byte[] tmpByte = new byte[EM.Length - start];
            Array.Copy(EM, start, tmpByte, 0, tmpByte.Length);

            // The result is always tLen bytes long, because start ends at emLen - tLen.
            return tmpByte;
        }
    }
}
