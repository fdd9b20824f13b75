/*
 * Encrypts the session's common key with an RSA public key from the client and returns the result
 * Base64-encoded. The key comes from the "pub" list entry, or else from message[0], as a Base64
 * SubjectPublicKeyInfo. AsnUtil parses it, and only its modulus and exponent are imported. In
 * t_mode, missing inputs are filled from built-in data, and an embedded certificate is loaded for
 * debug output and a decryption attempt. Failures insert an error response with an e21- code ahead
 * of args.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuavoNor
{
	/// <summary>
	/// 暗号化API処理<br></br>
	/// dllパス = /api/get/encrypt
	/// </summary>
	class GetEncryptKey : APeldavikCommand
	{
		/// <summary>
		/// Set only by dummyCertLoad in t_mode; the decryption after encrypting runs only when it
		/// is non-null.
		/// </summary>
		X509Certificate2 dummyCert;
		public GetEncryptKey()
		{
		}
		/// <summary>
		/// 仕様：<br></br>
		/// 投入パラメータチェック → msg:error<br></br>
		/// 共通鍵の生成 → PEM↑msg:error<br></br>
		/// 暗号化公開鍵で共通鍵の暗号化 → ↓暗号化データ<br></br>
		/// </summary>
		/// <returns>The exec.</returns>
		/// <param name="args">webSocketで受信したCallData.</param>
		public override List<CallData> exec(CallData args){
			List<CallData> returnResult = new List<CallData>();
			returnResult.Add(args);

			string command = args.command;
			string code_Head = "e21-";
			string message = "共通鍵の暗号化に失敗しました。";
			string strDebugPub;
			strDebugPub = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEApJRzDkFaYkMeo2xNVNDYIZuMlmNwL3VbDI1guys4D42QosiwNmAzolv0hpUIK5+1Gb3wVD/nAHYoDOuosZXiPWKsvlZkwr86SosUqSB0T4mSeTNy9geOPhCQiNLsX2D0FsxMDgz7HldkceH+ivystWrrmKRxE93zZyXXH09B82n9HBoRsQHGPz/hYrsVYi/b4bzR2nV8DPB0Tuc/vd62+irLS7y2HkPuY9ERJsWkawAapjn5OwEWkffafEIfqKQXEfnAAgut+TWOmi7k7iJzN5GNS2ji0qARfSzv94hjgsBsk4ZC7xZzCTPL3B+vyDqHwAm3s3WgC7mfQFiqQ4I2OwIDAQAB";
			//共通鍵が存在しない場合の固定データ作成
			byte[] fixComKey = { 30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30};
			// Runs before any validation, so in t_mode the certificate is loaded and logged even
			// for requests that later fail.
			if (AppServer.t_mode) {
				dummyCertLoad();
			}
			//共通鍵取得
			byte[] commonKey = AppServer.clientData.commonKey;
			// Without a common key only t_mode continues, using fixComKey; otherwise the result is
			// e21-001.
			if(commonKey == null){
				//共通鍵が存在しない場合は暗号化用の固定値を取得
				if (AppServer.t_mode) {
					commonKey = fixComKey;
				} else {
					string code_tail = "001";
					string strMsg = "共通鍵が生成されていません。";
					string code = code_Head + code_tail;
					AppServer.ErrorLog(strMsg, "");
					returnResult[0].message[0] = string.Empty;
					returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
					return returnResult;
				}
			}
			//データチェック
			string strPubKey = string.Empty;
			if(args.list.Length >= 1){
				for (int index = 0; index < args.list.Length; index++) {
					var arg = args.list.ElementAt(index);
					// The first "pub" entry wins, unlike CheckEncryptKey where the last one does.
					if(arg.key == "pub"){
						strPubKey = arg.val;
						break;
					}
				}
			}
			//receive jDAclientClientside

			if (strPubKey == string.Empty && args.message.Length >= 1 && (args.message.ElementAt(0)).Length > 0 ) {
				strPubKey = args.message.ElementAt(0);
			}

			if (strPubKey == string.Empty) {
				if (AppServer.t_mode) {
					strPubKey = strDebugPub;
				} else {
					//PEMが無い場合はエラーを返す
					string code_tail = "002";
					string strMsg = "PEMが設定されていません。";
					string code = code_Head + code_tail;
					AppServer.ErrorLog(strMsg, "");
					// message[0] is cleared only when message has an element, since this branch
					// can be reached with none.
					if (args.message.Length >= 1) {
						returnResult[0].message[0] = string.Empty;
					}
					returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
					return returnResult;
				}
			}
			//暗号化かつbase64encode
			try {
				// A non-Base64 key lands in the FormatException handler as e21-003.
				byte[] decPEMFileByte = Convert.FromBase64String(strPubKey);
				dump( decPEMFileByte );
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				AsnUtil asn = new AsnUtil();
				bool result = asn.LoadPublicKey(decPEMFileByte);
				if(!result){
					string code_tail = "004";
					string strMsg = "公開鍵の読込に失敗しました。公開鍵が x509 RSAPublicKey 形式ではありません。";
					string code = code_Head + code_tail;
					AppServer.ErrorLog(strMsg, "");
					returnResult[0].message[0] = string.Empty;
					returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
					return returnResult;
				}
				// Only modulus and exponent are copied into a fresh RSAParameters, leaving the
				// private fields null, so a public-only key is imported.
				RSAParameters ps = new RSAParameters();
				ps.Modulus = asn.parameters.Modulus;
				ps.Exponent = asn.parameters.Exponent;
				rsa.ImportParameters(ps);
				// false selects PKCS#1 v1.5 padding rather than OAEP. The modulus bounds the
				// common key, e.g. at most 245 bytes for a 2048-bit key (256 − 11); a longer key
				// throws into the e21-999 handler.
				byte[] encdata = rsa.Encrypt(commonKey, false);
				string b64 = Convert.ToBase64String(encdata);

				returnResult[0].message[0] = b64;
				returnResult[0].status = "true";
				// 公開鍵をmessageで受け取った場合、listは空のことがある
				if (returnResult[0].list.Length >= 1) {
					returnResult[0].list.ElementAt(0).key = "rsa_encrypt";
					returnResult[0].list.ElementAt(0).val = b64;
				}

				// In t_mode the ciphertext is decoded again and decrypted with the embedded
				// certificate's private key, then printed.
				if(AppServer.t_mode && dummyCert != null){
					byte[] bEnc = Convert.FromBase64String( b64 );
					// GetRSAPrivateKey returns null when the certificate has no associated private
					// key, which takes the notfound branch.
					RSA priKeyParam = dummyCert.GetRSAPrivateKey();
					if(priKeyParam != null){
						RSACryptoServiceProvider rsaDec = new RSACryptoServiceProvider();
						// The private parameters go into a separate provider and decrypt with the
						// same PKCS#1 v1.5 padding.
						rsaDec.ImportParameters(priKeyParam.ExportParameters(true));
						byte[] bDec = rsaDec.Decrypt(bEnc, false);
						Console.WriteLine("Decrypt CommonKey(" + bDec.Length + "):[" + AsnUtil.bytesToString(bDec) + "]");
					}else{
						Console.WriteLine("Decrypt CommonKey(" + 0 + "):[private key notfound...]");
					}
				}
				return returnResult;

			} catch(FormatException e){
				// FormatException → Base64文字列以外で処理
				string code_tail = "003";
				string strMsg = "PEMのデコード処理に失敗しました。有効なPEMの形式ではありません。";
				string code = code_Head + code_tail;
				AppServer.ErrorLog(strMsg, "");
				AppServer.ErrorLog(e.Message, e.StackTrace);
				returnResult[0].message[0] = string.Empty;
				returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
				return returnResult;
			}catch(Exception e){
				// その他エラー
				string code_tail = "999";
				string strMsg = "共通鍵の暗号化処理中に予期せぬエラーが発生しました。";
				string code = code_Head + code_tail;
				AppServer.ErrorLog(strMsg, "");
				AppServer.ErrorLog(e.Message, e.StackTrace);
				returnResult[0].message[0] = string.Empty;
				returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
				return returnResult;
			}
		}

		/// <summary>
		/// Decodes the embedded certificate, logs its details, stores it in dummyCert and prints
		/// its public key as XML. dummyCert is assigned only after DebugX509CertInfo returns, so a
		/// failure there leaves the previous value. A failure in the later cast still leaves the
		/// new certificate set. Each exception is logged through DebugLog and swallowed.
		/// </summary>
		private void dummyCertLoad(){
			string strCertPem = "MIIC7TCCAdWgAwIBAgIBBDANBgkqhkiG9w0BAQ0FADAhMQswCQYDVQQGEwJKUDESMBAGA1UEAwwJR2VuZXJhbENBMCAXDTE3MTIyMTA2MDQwMFoYDzIwNjcxMjIxMDYwNDAwWjAgMQswCQYDVQQGEwJKUDERMA8GA1UEAwwIQ29tcGFueUIwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCnBlhAGjtax5NuJjhJ51vpapNQRAs+l3OIkd+PMDNT+4yYloNijlyM3IfcsRVjuRGIefheSopl8NS28nBKf7tIUCAdXcukcJdFxmzk3vQkmlyNoTCwcNG2HyOKGOSTpwEwwjTnaCcRaC7QZzQ2592fUTjJuMzIJX0tJX2tSveao4GHewVwWuRYnkzV25Zqc8p/oiZxtTdrhsSIj/f430ndGthSxN9/MBtPTuyLIYd5A6zAzZwMrZg/jJX9oibwhwUf0oykmwX8BfmnYkZ7Ceort+qPYGXwKQfZvmJE5zV5j8n2qE811VONYaTDERyfxxY/ifOUNgyfFwnWc1732NyVAgMBAAGjLzAtMB0GA1UdDgQWBBQsto5wU0KCkDBBMfLWwpoQvn31qzAMBgNVHRMBAf8EAjAAMA0GCSqGSIb3DQEBDQUAA4IBAQAGLz6Zve6tovhSlV0at3B39QVnOizlVMFhevXIA4kb/LyBoCSzDekPfBo1sFv3JpIrsbltZsmIpZmVO/AeRf+2+8+8dXsr0oe7pRFey3tqp4V+3VKfWc1qiLWbJ6ZUegLNlbVtKiXQsay8OmAB7Xd8/3E0sl4rDzxhSIdv6473t7J2s3V7+Wt5kyEWfK2Oa/ilU2VhEX1SmHBjTx2OifG/vn9NSwrVIx4KYdprL20Tp33gyEb9nqn74lN0a8e9MoE3bTe4L7Bf1Z1xmmDHcr2Pbapkp7TbuzpUegfeuOUtpkGXHu6xVf4j4qabzKKp9DH/HvQul2/Zs+ISRrco7OeP";
			try{
				X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(strCertPem));
				DebugX509CertInfo(cert);
				dummyCert = cert;
				// The cast throws InvalidCastException if the key object is not an
				// RSACryptoServiceProvider, and the general handler below catches it.
				RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
				Console.WriteLine("xml-string:[" + rsa.ToXmlString(false) + "]");
			}catch(FormatException e){
				AppServer.DebugLog("証明書のデコード処理に失敗しました。有効なPEMの形式ではありません。");
				AppServer.DebugLog(e.Message + e.StackTrace);
			}catch(CryptographicException e){
				AppServer.DebugLog("証明書の情報解析中にエラーが発生しました。証明書情報が不十分な可能性があります。");
				AppServer.DebugLog(e.Message + e.StackTrace);
			}catch(Exception e){
				AppServer.DebugLog("証明書ロード処理中に予期せぬエラーが発生しました。");
				AppServer.DebugLog(e.Message + e.StackTrace);
			}
		}

		/// <summary>
		/// Logs the certificate's names, dates, hash, serial, key data and raw bytes. It then
		/// builds its SubjectPublicKeyInfo with AsnUtil and logs it as hex and Base64. Exceptions,
		/// e.g. from the cast, propagate to dummyCertLoad's handlers.
		/// </summary>
		private void DebugX509CertInfo( X509Certificate2 cert ){
			AppServer.DebugLog("x509v3証明書の発行先プリンシパル名（旧形式）:[" + cert.GetName() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書を発行した証明機関名:[" + cert.Issuer + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書のサブジェクト識別名:[" + cert.Subject + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書のハッシュ値(hex):[" + cert.GetCertHashString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書の発行日:[" + cert.GetEffectiveDateString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書の失効日:[" + cert.GetExpirationDateString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書を発行した証明機関名（旧形式）:[" + cert.GetIssuerName() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書のキーアルゴリズム情報:[" + cert.GetKeyAlgorithm() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書のキーアルゴリズムパラメータ:[" + cert.GetKeyAlgorithmParametersString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書の公開鍵:[" + cert.GetPublicKeyString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書のシリアル番号:[" + cert.GetSerialNumberString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書の形式名称:[" + cert.GetFormat() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書全体の生データ:[" + cert.GetRawCertDataString() + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書の公開鍵(PEM形式:Privacy Enhanced Mail):[" + System.Convert.ToBase64String( cert.GetPublicKey() ) + "]" + Environment.NewLine );
			RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PublicKey.Key;
			AppServer.DebugLog("x509v3証明書のRSA公開鍵(PEM形式:Privacy Enhanced Mail):[" + rsa.ToXmlString(false) + "]" + Environment.NewLine );
			AsnUtil asn = new AsnUtil();
			byte[] asnRsa = asn.CreateASN1PublicKeyInfo( cert.PublicKey );
			AppServer.DebugLog("x509v3証明書のRSAPublicKeyInfo(DER):[" + bytesToString(asnRsa) + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書のRSAPublicKeyInfo(PEM):[" + System.Convert.ToBase64String( asnRsa ) + "]" + Environment.NewLine );
			AppServer.DebugLog("x509v3証明書全体(PEM形式:Privacy Enhanced Mail):[" + System.Convert.ToBase64String(cert.GetRawCertData()) + "]" + Environment.NewLine );
		}

		/// <summary>
		/// Prints the byte count and hex to the console, e.g. bytes[2]=[0x0a ff ].
		/// </summary>
		private void dump(byte[] byteArr) {
			int size = byteArr.Length;
			string retData = bytesToString(byteArr);
			Console.WriteLine("bytes[" + size + "]=[" + retData + "]");
		}
		/// <summary>
		/// テスト用データ出力。
		/// </summary>
		/// <param name="byteArr">Byte arr.</param>
		private string bytesToString(byte[] byteArr) {
			// Same format as AsnUtil.bytesToString: "0x", then two lowercase hex digits and a
			// space for each byte.
			StringBuilder sb = new StringBuilder("0x");
			foreach (byte bt in byteArr) {
				string hexStr = string.Format("{0:x2}", bt);
				sb.Append(hexStr + " ");
			}
			return sb.ToString();
		}

	}
}
