/*
 * Holds the state that the command classes share through AppServer.clientData. This covers the
 * signing certificates, the bid lists, the request parameters, the server session and request
 * keys, and the outcome of the last certificate verification. CallDataList is one key, val and exp
 * entry, carried in CallData.list.
 */
namespace QuavoNor {
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;

    public class CallDataList {
        public string key {
            get;
            set;
        }

        public string val {
            get;
            set;
        }

        public string exp {
            get;
            set;
        }
    }

    public class ClientData {
        public X509Certificate2 certificate {
            get;
            set;
        }

        public List<string> fileNameList {
            get;
            set;
        } = new List<string>();

        /// <summary>
        /// コモンキー
        /// </summary>
        public byte[] commonKey {
            get;
            set;
        } = new byte[32];

        /// <summary>
        ///　商品コードリスト
        /// </summary>
        public List<string> goodsNoList {
            get;
            set;
        } = new List<string>();

        /// <summary>
        ///　商品名リスト
        /// </summary>
        public List<string> goodsNameList {
            get;
            set;
        } = new List<string>();

        /// <summary>
        ///　入札価格リスト
        /// </summary>
        public List<string> bidPriceList {
            get;
            set;
        } = new List<string>();

        /// <summary>
        ///　入札数量リスト
        /// </summary>
        public List<string> bidCountList {
            get;
            set;
        } = new List<string>();

        /// <summary>
        ///　入札ハッシュ値
        /// </summary>
        public string bidHashOrigin {
            get;
            set;
        }

        /// <summary>
        ///　入札ハッシュ値
        /// </summary>
        public string bidHashValue {
            get;
            set;
        }

        /// <summary>
        ///　リクエストパラメータ
        /// </summary>
        public Dictionary<string, string> keyValues {
            get;
            set;
        } = new Dictionary<string, string>();

        // サーバからランダムに生成されたセッションキー。
        public string randomSessionKey { get; set; }

        // 上記セッションキーと電子署名IDを使ってサーバから作成されたリクエストキー。
        public string randomRequestKey { get; set; }

        public Dictionary<string, string> requestParameter {
            get;
            set;
        } = new Dictionary<string, string>();

        /// <summary>
        ///　タイムサーバとクライアントの時間差分値。
        /// </summary>
        public int timeBias {
            get;
            set;
        }

        /// <summary>
        ///　証明書検証結果
        /// </summary>
        public bool certificateVerifyResult {
            // VerifyCertificate clears this flag and the signature flag at the start of each run,
            // then sets them; GetVerifyResult returns both as "true" or "false".
            get;
            set;
        }

        /// <summary>
        ///　署名検証結果
        /// </summary>
        public bool signatureVerifyResult {
            // True only when the certificate check passed and VerifySignature also returned true.
            get;
            set;
        }

        /// <summary>
        ///　詳細メッセージ
        /// </summary>
        public string verifyMessage {
            // Empty after a completed check; holds the formatted reason and detail text when the
            // certificate check threw.
            get;
            set;
        }

        /// <summary>
        ///　発行者識別名
        /// </summary>
        public string certificateIssuerDN {
            // Set from the embedded certificate before the chain check runs, so it is filled even
            // when that check fails; it is not cleared between runs.
            get;
            set;
        }

        /// <summary>
        ///　主体者識別名
        /// </summary>
        public string certificateSubjectDN {
            get;
            set;
        }

        /// <summary>
        ///　認証局発行者識別名
        /// </summary>
        public string cACertificateIssuerDN {
            // Set only after the chain check returns without throwing; otherwise it keeps its
            // earlier value.
            get;
            set;
        }

        /// <summary>
        ///　認証局主体者識別名
        /// </summary>
        public string cACertificateSubjectDN {
            get;
            set;
        }

        /// <summary>
        ///　ICカードが実装されており利用可能か？
        /// </summary>
        public bool eSignAvailable {
            // PinNoCheck consults the card session only when this and useICCard are both true.
            get;
            set;
        }

        /// <summary>
        /// While this is non-null, DiscardOldAndSetNewSigner makes newCertificate the active
        /// certificate, disposes this one and clears both slots.
        /// </summary>
        public X509Certificate2 oldCertificate {
            get;
            set;
        }

        public X509Certificate2 newCertificate {
            get;
            set;
        }

        // ICカード利用モード？
        public bool useICCard {
            get;
            set;
        }

        public ClientData() {
            // Read once at construction; RandomSign uses it to choose between the PKCS#11 and
            // PKCS#12 signing paths.
            this.useICCard = QuavoNor.Properties.Settings.Default.useICCard;
        }
    }
}
