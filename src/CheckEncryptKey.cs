/*
 * Checks whether a Base64 ciphertext ("comkey"), opened with an RSA public key ("pub", a Base64
 * SubjectPublicKeyInfo), equals AppServer.clientData.commonKey. The key is parsed by AsnUtil, and
 * the public-key operation is done by hand with BigInteger. On success the list holds args, with
 * "true" or "false" written to message[0], status and the first list entry. On failure an error
 * response with an e22- code is inserted ahead of args, whose message[0] is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QuavoNor
{
	/// <summary>
	/// 複合化チェック用API処理<br></br>
	/// dllパス = /api/check/encrypt
	/// </summary>
	class CheckEncryptKey : APeldavikCommand
	{
		public CheckEncryptKey() {}

		/// <summary>
		/// 仕様：<br></br>
		/// 投入パラメータチェック → msg:error<br></br>
		/// 共通鍵の生成 → PEM↑msg:error<br></br>
		/// 暗号化公開鍵でコモンキー複合化 → ↓true/↓false<br></br>
		/// </summary>
		/// <returns>The exec.</returns>
		/// <param name="args">Arguments.</param>
		public override List<CallData> exec(CallData args) {
			List<CallData> returnResult = new List<CallData>();
			returnResult.Add(args);

			string command = args.command;
			string code_Head = "e22-";
			string message = "共通鍵の複合化に失敗しました。";
			//共通鍵が存在しない場合の固定データ作成
			byte[] fixComKey = { 30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30,30};
			//共通鍵取得
			byte[] commonKey = AppServer.clientData.commonKey;
			// Outside t_mode a missing common key is error e22-001; in t_mode the fixed array is
			// compared instead.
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
			string pem = string.Empty;
			string comKey = string.Empty;
			if(args.list.Length >= 1){
				// There is no break, so if a key repeats, its last occurrence wins.
				for (int index = 0; index < args.list.Length; index++) {
					var arg = args.list.ElementAt(index);
					if(arg.key == "pub"){
						pem = arg.val;
					}
					if(arg.key == "comkey"){
						comKey = arg.val;
					}

				}
			}
			// Both values are required; either one missing or empty gives e22-002.
			if (pem == string.Empty || comKey == string.Empty) {
				string code_tail = "002";
				string strMsg = "PEMが設定されていません。";
				string code = code_Head + code_tail;
				AppServer.ErrorLog(strMsg, "");
				returnResult[0].message[0] = string.Empty;
				returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
				return returnResult;
			}
			try {
				byte[] decPemByte = Convert.FromBase64String(pem);
				byte[] decKeyByte = Convert.FromBase64String(comKey);
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				AsnUtil asn = new AsnUtil();
				// A key that fails to parse, or whose algorithm bytes are not rsaEncryption, gives
				// e22-004.
				bool result = asn.LoadPublicKey(decPemByte);
				if(!result){
					string code_tail = "004";
					string strMsg = "公開鍵の読込に失敗しました。公開鍵が x509 RSAPublicKey 形式ではありません。";
					string code = code_Head + code_tail;
					AppServer.ErrorLog(strMsg, "");
					returnResult[0].message[0] = string.Empty;
					returnResult.Insert(0, AppServer.createErrorResponse(command, message, code, strMsg));
					return returnResult;
				}
				rsa.ImportParameters(asn.parameters);
				bool compResult = false;
				string compValue = string.Empty;
				try{
					// 公開鍵で復号: RSA の公開鍵演算の後、PKCS#1 v1.5 のパディングを外す
					Func<byte[], BigInteger> unsigned = b => new BigInteger(b.Reverse().Concat(new byte[] { 0 }).ToArray());
					// ModPow computes c^e mod n. ToByteArray is little-endian and drops leading
					// zeros, so after reversing, a well-formed block starts at its block-type byte
					// rather than at the leading 00.
					byte[] em = BigInteger.ModPow(unsigned(decKeyByte), unsigned(asn.parameters.Exponent), unsigned(asn.parameters.Modulus)).ToByteArray().Reverse().ToArray();
					// The search starts at index 1 so the block-type byte is passed over, and
					// everything after the first following zero is the payload, e.g. 01 FF FF 00
					// AA BB → index 3 → AA BB. If no zero is found, IndexOf gives -1 and nothing
					// is skipped.
					byte[] compdata = em.Skip(Array.IndexOf(em, (byte)0, 1) + 1).ToArray();
					AppServer.DebugLog("decComkey:[" + compdata + "]");
					AppServer.DebugLog("---Comkey:[" + commonKey + "]");
					compResult = AsnUtil.CompBytes(compdata, commonKey);
					AppServer.DebugLog("CompBytes:::[" + compResult.ToString() + "]");
				}catch(Exception e){
					AppServer.ErrorLog(e.Message, e.StackTrace);
					compResult = false;
				}
				string strTrueFalse = string.Empty;
				if(compResult){
					strTrueFalse = "true";
				}else{
					strTrueFalse = "false";
				}

				returnResult[0].message[0] = strTrueFalse;
				returnResult[0].status = strTrueFalse;
				// list has at least one entry here because pub and comkey were both read from it.
				returnResult[0].list.ElementAt(0).key = "rsa_decrypt_check";
				returnResult[0].list.ElementAt(0).val = strTrueFalse;
				return returnResult;

			} catch(FormatException e){
				// FormatException → Base64文字列以外で処理
				string code_tail = "003";
				// A non-Base64 pub or comkey gives e22-003; other exceptions, such as one from
				// ImportParameters, fall to the e22-999 handler.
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
	}
}
