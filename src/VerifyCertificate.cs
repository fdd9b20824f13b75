/*
 * Verifies a Base64-encoded signed XML document in two stages and leaves the outcome in
 * AppServer.clientData for GetVerifyResult to read. exec decodes the payload, and
 * GetCertificateFromSignedDoc checks the Signature, KeyInfo and X509Data structure and returns the
 * embedded DER certificate. VerifyX509Certificate records the names and runs the chain check. Only
 * if that check passes does VerifySignature compare the referenced digest and the RSA signature
 * over the canonical SignedInfo. status only says whether the steps finished without an exception;
 * the verdicts themselves are the two result flags.
 */
namespace QuavoNor {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Xml;

    internal class VerifyCertificate : APeldavikCommand {

        public VerifyCertificate() {
        }

        /// <summary>
        /// PELDAVIK-PKIの規定に従い、電子署名検証、提示者情報証明書検証を行う
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public override List<CallData> exec(CallData args) {
            var callDatas = new List<CallData>();
            callDatas.Add(args);
            try {
                var clientData = AppServer.clientData;
                // 初期化
                clientData.certificateVerifyResult = false;
                clientData.signatureVerifyResult = false;
                clientData.verifyMessage = string.Empty;

                // 解析を行いやすいように、BASE64文字を文字列を取り戻して署名済みXMLを返送する
                var xml = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(args.message[0]));
                AppServer.DebugLog("[デコード]" + xml);

                // 署名済みXMLから、証明書情報抽出し、8.3.16.2.2　電子証明書オブジェクト　生成
                var X509CertificateData = this.GetCertificateFromSignedDoc(xml);

                try {
                    // 証明書の検証を行う。
                    if (this.VerifyX509Certificate(X509CertificateData, clientData) == true) {
                        clientData.certificateVerifyResult = true;
                        clientData.verifyMessage = string.Empty;
                    } else {
                        clientData.certificateVerifyResult = false;
                        clientData.verifyMessage = string.Empty;
                    }
                } catch (JDAPKIException ex) {
                    // 不成立時、結果詳細メッセージ：
                    // <理由>[ コード: <コード> ID: <ID> ]（改行コード）
                    // <詳細メッセージ>[ 詳細コード: <詳細コード> ]
                    clientData.certificateVerifyResult = false;
                    clientData.verifyMessage = ex.Message + "[ コード: " + ex.Code + " ID: " + ex.ID + " ]" + "\n" + ex.DetailMsg + "[ 詳細コード: " + ex.DetailCode + " ]";
                    // Rethrown so the outer catch logs it and sets status false; verifyMessage
                    // keeps the text built above because nothing clears it afterwards.
                    throw;
                }

                // 8.3.16.2.4　電子署名検証処理
                // 署名検証を行う。
                clientData.signatureVerifyResult = clientData.certificateVerifyResult && this.VerifySignature(xml, X509CertificateData);

                // Reaching this line means both checks ran; either flag may still be false.
                callDatas[0].status = "true";
            } catch (Exception ex) {
                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                callDatas[0].status = "false";
            }
            return callDatas;
        }

        /// <summary>
        /// <para>署名済みXMLから、証明書情報抽出し、電子証明書オブジェクトを返送する。</para>
        /// <para>8.3.16.2.3　検証対象証明書生成処理</para>
        /// </summary>
        /// <param name="SignedDoc">署名済みXML</param>
        /// <returns>証明書</returns>
        private byte[] GetCertificateFromSignedDoc(string SignedDoc) {
            // The root element must be SignedDocument, with a Signature child in the XML Signature
            // namespace; each check below throws a plain Exception with a message naming the
            // missing or repeated element.
            try {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(SignedDoc);
                XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
                // The prefix belongs only to this namespace manager; matching is by namespace URI,
                // so the document may use any prefix or a default namespace for the signature
                // elements.
                xmlns.AddNamespace("xmlnsDsig", "http://www.w3.org/2000/09/xmldsig#");
                // XmlDocumentのXML要素に「xmlns」属性を持たせたXML文書から必要な要素を取得できないため
                // 「xmlns」属性を付けたものを変更する
                XmlNode signNode = doc.SelectSingleNode("/SignedDocument/xmlnsDsig:Signature", xmlns);
                if (signNode == null) {
                    throw new Exception("電子署名要素が見つかりません。(Element:<Signature>)");
                }
                XmlNode X509DataNode = signNode.SelectSingleNode("xmlnsDsig:KeyInfo/xmlnsDsig:X509Data", xmlns);
                if (X509DataNode == null) {
                    throw new Exception("証明書要素が見つかりません。(Element:<KeyInfo/X509Data>)");
                }

                // 署名用公開鍵証明書に関するバージョンは、X.509 v.3に規定されているものを用いる。
                // <X509Certificate>は、X.509 v.3に規定されているD.E.R.エンコード済み証明書のBASE64文字列。
                XmlNodeList X509CertificateNodes = X509DataNode.SelectNodes("xmlnsDsig:X509Certificate", xmlns);
                // Exactly one X509Certificate is accepted: two or more throw, and none leaves
                // Item(0) null and throws the not-found error.
                if (X509CertificateNodes.Count > 1) {
                    throw new Exception("X.509 v.3 証明書要素が複数存在します。(Element:<X509Certificate>)");
                } else if (X509CertificateNodes.Item(0) == null) {
                    throw new Exception("X.509 v.3 証明書要素が見つかりません。(Element:<X509Certificate>)");
                }
                // The Base64 text is decoded into the DER bytes that X509Certificate2 reads.
                byte[] X509CertificateData = Convert.FromBase64String(X509CertificateNodes.Item(0).InnerText);

                // X.509 v.3にはIssuerDNとSubjectDNの取得方法の規定がないため、<X509Data>に変換する。
                // <X509SubjectName>X.509 v.3の主体者識別名（D.E.R.エンコード済み）</X509SubjectName>
                // <X509IssuerSerial>
                //   <X509IssuerName>発行局識別名（D.E.R.エンコード済み）</X509IssuerName>
                //   <X509SerialNumber>発行局固有のシリアル番号（INTEGER型）</X509SerialNumber>
                // </X509IssuerSerial>
                XmlNodeList X509SubjectNameNodes = X509DataNode.SelectNodes("xmlnsDsig:X509SubjectName", xmlns);
                // X509SubjectName may be absent but must not appear more than once.
                if (X509SubjectNameNodes.Count > 1) {
                    throw new Exception("所有者情報要素が複数存在します。(Element:<X509SubjectName>)");
                }

                XmlNodeList X509IssuerSerialNodes = X509DataNode.SelectNodes("xmlnsDsig:X509IssuerSerial", xmlns);
                if (X509IssuerSerialNodes.Count > 1) {
                    throw new Exception("発行者情報要素が複数存在します。(Element:<X509IssuerSerial>)");
                }
                // Whitespace-only text is not kept by a default XmlDocument, so an indented
                // X509IssuerSerial still counts two children; any extra element or comment fails
                // this check.
                if (X509IssuerSerialNodes.Item(0).ChildNodes.Count != 2) {
                    throw new Exception("発行者情報要素が不足しています。(Element:<X509IssuerSerial>)");
                }
                if (X509IssuerSerialNodes.Item(0).SelectSingleNode("xmlnsDsig:X509IssuerName", xmlns) == null) {
                    throw new Exception("発行者名称要素が見つかりません。(Element:<X509IssuerName>)");
                }
                if (X509IssuerSerialNodes.Item(0).SelectSingleNode("xmlnsDsig:X509SerialNumber", xmlns) == null) {
                    throw new Exception("シリアルナンバー要素が見つかりません。(Element:<X509SerialNumber>)");
                }

                // Only the certificate bytes are returned; the subject and issuer elements are
                // checked for shape, not compared with the certificate.
                return X509CertificateData;
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// 電子証明書オブジェクト（6[発行者情報の生成]、7[提示者情報証明書の発行者情報の生成]参照）から、　
        /// [発行者名称要素]、[シリアルナンバー要素]、[公開鍵要素]、[主体者識別名]を抽出し、証明書検証を行う。
        /// </summary>
        /// <param name="x509CertificateData">電子証明書オブジェクト</param>
        /// <param name="clientData">検証結果保存変数</param>
        /// <returns>戻り値[検証結果]：true(証明書成立)／false（証明書不成立）</returns>
        private bool VerifyX509Certificate(byte[] x509CertificateData, ClientData clientData) {
            // The initial true is always replaced by the result of verify or by a thrown
            // exception.
            bool retval = true;
            try {
                // 1(受信側)、1.1(送信側なし)、1.2(送信側なし)、1.3
                var certificate = new X509Certificate2(x509CertificateData);
                // ２）<CertificateInfo>の内以下の情報を取得する。
                // １）３）後で使用するため、保存しておく
                clientData.certificateIssuerDN = certificate.Issuer;
                clientData.certificateSubjectDN = certificate.Subject;

                ACertVerification verification = PKICertificateVerification.getVerifyInstance();

                // 4)8.3.16.2.3 検証対象証明書生成処理 1.4
                //  １）他 PKI-CDSから最新のルート証明書、GPKIパブリック証明書をダウンロードする。
                //　　　 GPKIクライアント証明書パスワードはPKI-CDSに問い合わせし，存在しないの場合、ハードコーディングから取得する。
                retval = verification.verify(certificate);
                //  ２）[発行局名称要素]、[シリアルナンバー要素]、公開鍵要素]、[主体者識別名]を利用して、
                //      ダウンロードした証明書をパブリック証明書から検索し、取得した公開鍵を用いて署名検証を行う。

                // ４０）認証局発行者名取得
                clientData.cACertificateIssuerDN = verification.getGCaCertIssuerDN();
                // ４０）認証局主体者名取得
                clientData.cACertificateSubjectDN = verification.getGCaCertSubjectDN();
            } catch (CryptographicException ex) {
                string Code = "CertificateDecodeException";
                string Message = "電子証明書のデコードに失敗しました。";
                string ID = "JDAPKIException";
                string DetailCode = "CryptographicException";
                string DetailMsg = ex.Message;
                throw new JDAPKIException(Code, Message, ID, DetailCode, DetailMsg);
            } catch (Exception ex) {
                string Code = "CertificateDecodeException";
                string Message = "電子証明書のデコードに失敗しました。";
                string ID = "JDAPKIException";
                string DetailCode = "Exception";
                string DetailMsg = ex.Message;
                throw new JDAPKIException(Code, Message, ID, DetailCode, DetailMsg);
            }

            return retval;
        }

        /// <summary>
        /// PELDAVIK-PKIコンポーネント仕様書　8.3.16　ダウンロード（検証）（６参照）
        /// 署名済みデータとパブリック証明書を使用して検証を行う。
        /// </summary>
        /// <param name="SignedDoc">署名済みデータ</param>
        /// <param name="x509CertificateData">公開鍵用の証明書</param>
        /// <returns>戻り値[検証結果]：true(検証成立)／false（検証不成立）</returns>
        private bool VerifySignature(string SignedDoc, byte[] x509CertificateData) {
            // 受信側
            // ２）<SigantureValue> 要素を取得
            try {
                // Structural problems make this method return false, not throw; parse and Base64
                // errors still throw to exec.
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(SignedDoc);

                // 公開鍵用の証明書
                X509Certificate2 downloadCertificate = new X509Certificate2(x509CertificateData);

                XmlNamespaceManager xmlns = new XmlNamespaceManager(xmldoc.NameTable);
                xmlns.AddNamespace("xmlnsDsig", "http://www.w3.org/2000/09/xmldsig#");

                // 受信した署名済みデータ（署名を含んだ最初のXML文書）から、<Signature>要素を取得する
                XmlNode SignatureNode = xmldoc.SelectSingleNode("/SignedDocument/xmlnsDsig:Signature", xmlns);
                if (SignatureNode == null) {
                    return false;
                }

                // ３）　検証
                // ３）１）　<SignedInfo> 要素を取得
                XmlNodeList SignedInfoNodes = SignatureNode.SelectNodes("xmlnsDsig:SignedInfo", xmlns);
                // Exactly one SignedInfo is accepted; zero or several give false.
                if (SignedInfoNodes.Count != 1) {
                    return false;
                }

                XmlNode SignedInfoNode = SignedInfoNodes.Item(0);
                XmlNodeList CanonicalizationMethodNodes = SignedInfoNode.SelectNodes("xmlnsDsig:CanonicalizationMethod", xmlns);
                if (CanonicalizationMethodNodes.Count != 1) {
                    return false;
                }
                XmlElement CanonicalizationMethodNode = (XmlElement)CanonicalizationMethodNodes.Item(0);
                string CanonicalizationMethod_Algorithm = CanonicalizationMethodNode.GetAttribute("Algorithm");

                // ３）２）　<Reference> 要素を取得
                //："URIが同じで、Transform指定が異なるもの"を複数署名するケースが考えられるため、Reference要素を配列で取得
                XmlNodeList ReferenceNodes = SignedInfoNode.SelectNodes("xmlnsDsig:Reference", xmlns);
                // Although the Reference elements are read as a list, exactly one is accepted.
                if (ReferenceNodes.Count != 1) {
                    return false;
                }
                // The referenced content's digest is checked before the signature, so a tampered
                // payload fails without any RSA work.
                if (!this.VerifyReference(ReferenceNodes.Item(0), xmlns)) {
                    return false;
                }

                // ３）３）　<SignedInfo>の<DigestValue>を算出し、
                //      提示者の利用した署名用公開鍵を証明書から取得して、
                //      <SignedInfo>との署名検査を行う。
                XmlDocument SignedInfoNodeDoc = new XmlDocument();
                // Loading SignedInfo into a document of its own makes it the root, so the
                // canonical text covers SignedInfo alone.
                SignedInfoNodeDoc.LoadXml(SignedInfoNode.OuterXml);
                // Built with comments included, so any XML comment inside SignedInfo stays in the
                // canonical text and affects the hash.
                XmlDsigC14NTransform t = new XmlDsigC14NTransform(true) {
                    Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"
                };
                t.LoadInput(SignedInfoNodeDoc);

                string SignedInfo_c14n = string.Empty;
                // The canonical output is read back as text and turned into UTF-8 bytes again
                // below, before hashing.
                using (MemoryStream m_stream = (MemoryStream)t.GetOutput(typeof(Stream))) {
                    using (StreamReader s_stream = new StreamReader(m_stream)) {
                        SignedInfo_c14n = s_stream.ReadToEnd();
                    }
                }

                HashAlgorithm hashAlgorithm;
                string hashAlgorithmName;
                // The hash is chosen by key size alone: a 2048-bit RSA key gives SHA512, a 512-bit
                // key gives SHA256. The same name is passed to the deformatter, so both must stay
                // in step.
                if (downloadCertificate.PublicKey.Key.KeySize >= 1024) {
                    hashAlgorithm = new SHA512Managed();
                    hashAlgorithmName = "SHA512";
                } else {
                    hashAlgorithm = new SHA256Managed();
                    hashAlgorithmName = "SHA256";
                }
                // ３）３）　４）　SignedInfoのDigestを計算する
                byte[] computedSignedInfo = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(SignedInfo_c14n));

                // Signature要素にSigningInformの署名方法を取得する
                XmlNodeList SignatureMethodNodes = SignedInfoNode.SelectNodes("xmlnsDsig:SignatureMethod", xmlns);
                // SignatureMethod must appear exactly once, or the result is false.
                if (SignatureMethodNodes.Count != 1) {
                    return false;
                }
                XmlElement SignatureMethodNode = (XmlElement)SignatureMethodNodes.Item(0);
                string RSA_SHABIT = SignatureMethodNode.GetAttribute("Algorithm");
                // 本電文SampleとJDA-PKIのSampleには、
                // "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"から
                // "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512"に変更した
                // SHA512が要求される

                // ３）４）　Blobファイル取得
                XmlNodeList SignatureValueNodes = SignatureNode.SelectNodes("xmlnsDsig:SignatureValue", xmlns);
                if (SignatureValueNodes.Count != 1) {
                    return false;
                }
                // Invalid Base64 in SignatureValue throws rather than returning false.
                byte[] signatureValue = System.Convert.FromBase64String(SignatureValueNodes.Item(0).InnerText);


                // ３）５）　署名の検証
                // RSACryptoServiceProviderクラスのオブジェクトを作成
                RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider();
                // 電子署名検証用の公開鍵のFromXmlStringメソッドでXML形式から読み込む
                rsaCSP.FromXmlString(downloadCertificate.PublicKey.Key.ToXmlString(false));

                //署名とSignedXmlに渡されたデータが一致するか検証する
                //署名を作ったときと同じハッシュアルゴリズムを指定することに注意
                RSAPKCS1SignatureDeformatter f = new RSAPKCS1SignatureDeformatter(rsaCSP);
                //ハッシュアルゴリズムを指定
                f.SetHashAlgorithm(hashAlgorithmName);

                // Checks a PKCS#1 v1.5 signature over the hash computed above; a hash that does
                // not match the signer's data gives false rather than an exception.
                bool isVerify = f.VerifySignature(computedSignedInfo, signatureValue);
                return isVerify;
            } catch (Exception) {
                // Rethrown unchanged, so exec's outer catch logs it and sets status false.
                throw;
            }
        }

        /// <summary>
        /// 電子署名を作成した場合、ReferenceはURIに空文字列をセットすることによって、
        /// XML文書内のすべての要素を参照することが一般的だが、８．３．１６．２で説明した署名用XMLでは、
        /// 遄臣者情報ファイルをBASE64エンコードした文字列が格納された要素しか参照しない。
        /// そのため、ここで参照しているReference要素が上記の要求を満たすかを検証する。
        /// </summary>
        /// <param name="referenceNode">Reference 要素</param>
        /// <param name="xmlNamespace">URI参照要素</param>
        /// <returns>検証結果</returns>
        private bool VerifyReference(XmlNode referenceNode, XmlNamespaceManager xmlNamespace) {
            try {
                // DigestMethod must appear exactly once; its Algorithm value does not choose the
                // hash below.
                XmlNodeList digestMethodNodes = referenceNode.SelectNodes("xmlnsDsig:DigestMethod", xmlNamespace);
                if (digestMethodNodes.Count != 1) {
                    return false;
                }
                XmlElement digestMethodNode = (XmlElement)digestMethodNodes.Item(0);
                string Digest_Method = digestMethodNode.GetAttribute("Algorithm");

                XmlNodeList digestValueNodes = referenceNode.SelectNodes("xmlnsDsig:DigestValue", xmlNamespace);
                if (digestValueNodes.Count != 1) {
                    return false;
                }
                // The received digest is Base64-decoded; invalid text throws to the caller.
                byte[] receiveDigest = System.Convert.FromBase64String(digestValueNodes.Item(0).InnerText);
                byte[] digestValue = new byte[receiveDigest.Length];
                // The signed content is found as the single element anywhere in the document whose
                // Id is 'Res0', not through the Reference URI; zero or several such elements give
                // false.
                XmlNodeList referenceNodes = referenceNode.OwnerDocument.SelectNodes("//*[@Id='Res0']");
                if (referenceNodes.Count != 1) {
                    return false;
                }
                // 受信したXML文書のメモリー空間とcreateSignatureで行われていた処理の違いによって、改行コードが異なることがある
                // その回避策として、\r\n→\nをReplaceで実施
                XmlDocument referenceNodeDoc = new XmlDocument();
                // Only that element's first child is hashed. For an element with Id 'Res0'
                // wrapping <Data>...</Data>, the hashed text is the <Data> element, and the
                // CRLF-to-LF replacement applies to its whole serialized text.
                referenceNodeDoc.LoadXml(referenceNodes.Item(0).FirstChild.OuterXml.Replace("\r\n", "\n"));
                XmlDsigC14NTransform t = new XmlDsigC14NTransform(true) {
                    Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315"
                };
                t.LoadInput(referenceNodeDoc);
                string referenceNode_c14n = string.Empty;
                using (MemoryStream m_stream = (MemoryStream)t.GetOutput(typeof(Stream))) {
                    using (StreamReader s_stream = new StreamReader(m_stream)) {
                        referenceNode_c14n = s_stream.ReadToEnd();
                    }
                }
                // The digest is always SHA-512, a 64-byte value, so a received digest of any other
                // length never matches.
                SHA512Managed hashAlgorithm = new SHA512Managed();
                digestValue = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(referenceNode_c14n));
                AppServer.DebugLog("[xmlのダイジェスト値   ]" + System.Convert.ToBase64String(receiveDigest));
                AppServer.DebugLog("[計算したダイジェスト値]" + System.Convert.ToBase64String(digestValue));

                // SequenceEqual checks length and each byte in order.
                if (receiveDigest.SequenceEqual(digestValue)) {
                    AppServer.DebugLog("ダイジェスト値<DigestValue>：一致");
                    return true;
                } else {
                    AppServer.DebugLog("ダイジェスト値<DigestValue>：不一致");
                    return false;
                }
            } catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Carries the reason as Message plus a code, an ID, a detail code and a detail message,
        /// which exec joins into verifyMessage when the certificate check throws.
        /// </summary>
        private class JDAPKIException : Exception {
            public string Code { get; set; }
            public string ID { get; set; }
            public string DetailCode { get; set; }
            public string DetailMsg { get; set; }
            public JDAPKIException() {
            }
            public JDAPKIException(string message)
                : base(message) {
            }

            public JDAPKIException(string message, Exception inner)
                : base(message, inner) {
            }

            /// <summary>
            /// inMeg becomes the base Exception.Message; the other four values go to their own
            /// properties.
            /// </summary>
            public JDAPKIException(string inCode, string inMeg, string inID, string inDetailCode, string inDetailMsg)
                : base(inMeg) {
                this.Code = inCode;
                this.ID = inID;
                this.DetailCode = inDetailCode;
                this.DetailMsg = inDetailMsg;
            }
        }
    }
}
