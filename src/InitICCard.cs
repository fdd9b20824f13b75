/*
 * Prepares the IC card for electronic signing when the client settings ask for it, and reports the
 * result through the command list that exec returns. exec works on shared AppServer state: it
 * creates, initializes and loads AppServer.icCard only while useICCard is set and no card object
 * exists yet, and sets clientData.eSignAvailable to match the outcome. The returned list always
 * holds the incoming args, which carries the status, and on failure an error response is placed in
 * front of it. libTest walks one full PKCS#11 sequence against a card library, from library start
 * through login, certificate and key lookup and a test signature to shutdown, logging each step.
 */
using System;
using System.Collections.Generic;

namespace QuavoNor
{
	/// <summary>
	/// ICカードを初期化
	/// </summary>
	class InitICCard : APeldavikCommand
	{
		/// <summary>
		/// Prefix of the error code sent back on failure; the step code is appended to it, so "123"
		/// plus "001" gives "123001".
		/// </summary>
		private readonly string programID = "123";

		/// <summary>
		/// Message for the user, placed in the error response whenever card preparation throws.
		/// </summary>
		private readonly string errmsg = "ICカードを利用する準備に失敗しました。";

		public InitICCard()
		{ }

		/// <summary>
		/// Returns a list whose element is args itself, so the status and message set here also
		/// change the caller's object; a failure adds an error response at index 0.
		/// </summary>
		public override List<CallData> exec(CallData args)
		{
			List<CallData> ret = new List<CallData>();

			ret.Add(args);

			// Initialization happens at most once per AppServer: an existing icCard skips it, as
			// does a client that does not use the card. The three calls run in order, and the
			// first exception jumps to the catch.
			if (AppServer.clientData.useICCard && AppServer.icCard == null)
			{
				try
				{
					AppServer.icCard = new ICCard();
					AppServer.icCard.Initialize();
					AppServer.icCard.Load();

					// Reached only after the constructor, Initialize and Load all returned without
					// throwing.
					AppServer.clientData.eSignAvailable = true;
				}
				catch (Exception ex)
				{
					AppServer.clientData.eSignAvailable = false;

					// カードドライバを開放
					AppServer.icCard.UnLoad();
					// Clearing the shared reference lets a later exec call attempt initialization
					// again, because the guard above tests for null.
					AppServer.icCard = null;

					// エラーコードを作成
					string err = "001"; // 001:初期化処理失敗
					// The exception text is both written to the debug log and passed to the client
					// as detail.
					string exmsg = ex.Message;
					string serr = programID + err;

					// デバックログExで書く
					AppServer.DebugLog(exmsg);

					// 返却するメッセージを整形
					ret[0].message[0] = string.Empty;
					// The original entry stays in the list, marked failed with its first message
					// cleared, behind the error response.
					ret[0].status = "false";

					// Inserting at 0 puts the error response first, so the list becomes [error
					// response, args].
					ret.Insert(0, AppServer.createErrorResponse(ret[0].command, errmsg, serr, exmsg));
					return ret;
				}

				// 返却するメッセージを整形
				ret[0].status = "true";
			}
			else
			{
				// 特に初期化を行う処理が無いのでTrueにしておく
				AppServer.clientData.eSignAvailable = true;

				// ICカードを初期化しない場合は以下で処理を完了させる
				ret[0].status = "false";
			}

			// Both the success path and the skip path return the single-entry list; the success
			// path marks status "true", while the skip path marks it "false" and still leaves
			// eSignAvailable true.
			return ret;
		}

		/// <summary>
		/// PKCS#11動作サンプル
		/// </summary>
		void libTest()
		{
			// （Windows）OSエクスプローラで%WINDIR%(=C:\Windows)を開く
			// C:\Windows\SysWOW64\TosPKIC.dll（64bit版Windowsの場合）
			// C:\Windows\System32\TosPKIC.dll（32bit版Windowsの場合）を
			// DLLのフルパスを指定する。
			using (PKCS11 p = new PKCS11(@"C:\Windows\SysWOW64\TosPKIC.dll"))
			{
				// Every PKCS#11 call below stores its return code here; any value other than
				// CKR_OK is logged and becomes an exception, which leaves the using block so p is
				// disposed.
				CKR err = CKR.CKR_OK;

				// C_Initialize 呼び出し
				err = p.C_Initialize(IntPtr.Zero);
				AppServer.InfoLog(string.Format("[C_Initialize]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_Initialize]失敗{0}", PKCS11.ToResultString(err)));

				// C_GetInfo 呼び出し
				CK_INFO info = new CK_INFO();
				// The library details are only logged; nothing later depends on them.
				err = p.C_GetInfo(ref info);
				AppServer.InfoLog(string.Format("[C_GetInfo]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_GetInfo]失敗{0}", PKCS11.ToResultString(err)));
				AppServer.InfoLog(string.Format("ライブラリ情報:{0}", info.ToString()));

				// C_GetSlotList 呼び出し（スロット数を取得）
				uint cnt = 0;
				// First half of the PKCS#11 two-call pattern: a null array asks only for the
				// number of slots, and the true flag counts only slots that hold a token.
				err = p.C_GetSlotList(true, null, ref cnt);
				AppServer.InfoLog(string.Format("[C_GetSlotList(getCount)]{0}", PKCS11.ToResultString(err)));
				AppServer.InfoLog(string.Format("スロット数:{0}", cnt));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_GetSlotList(getCount)]失敗{0}", PKCS11.ToResultString(err)));
				// With zero slots, slot[0] below would not exist, so the sequence stops here.
				if (cnt == 0) throw new Exception("[C_GetSlotList(getCount)]スロット数が取得出来ませんでした。");

				// C_GetSlotList 呼び出し（スロットIDを取得）
				uint[] slot = new uint[cnt];
				// The second call fills the array sized by the first; cnt is passed by reference
				// and may be updated.
				err = p.C_GetSlotList(true, slot, ref cnt);
				AppServer.InfoLog(string.Format("[C_GetSlotList(getList)]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_GetSlotList(getList)]失敗{0}", PKCS11.ToResultString(err)));

				// C_GetSlotInfo 呼び出し（取得したスロットIDの1番目を指定）
				CK_SLOT_INFO slotInfo = new CK_SLOT_INFO();
				// Only the first slot is used; if several readers hold cards, the others are
				// ignored.
				err = p.C_GetSlotInfo(slot[0], ref slotInfo);
				AppServer.InfoLog(string.Format("[C_GetSlotInfo]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_GetSlotInfo]失敗{0}", PKCS11.ToResultString(err)));
				AppServer.InfoLog(string.Format("スロット情報:{0}", slotInfo.ToString()));

				// C_GetTokenInfo 呼び出し（取得したスロットIDの1番目を指定）
				CK_TOKEN_INFO tokenInfo = new CK_TOKEN_INFO();
				err = p.C_GetTokenInfo(slot[0], ref tokenInfo);
				AppServer.InfoLog(string.Format("[C_GetTokenInfo]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					// Adds a plain explanation for the missing-card and unrecognized-card codes;
					// any other code carries only the library's result text.
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_TOKEN_NOT_PRESENT)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";
					else if (err == CKR.CKR_TOKEN_NOT_RECOGNIZED)
						resultNature = "カードリーダに不正なICカードが挿入されています。";

					throw new Exception(string.Format("[C_GetTokenInfo]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				AppServer.InfoLog(string.Format("トークン情報:{0}", tokenInfo.ToString()));

				// C_OpenSession 呼び出し（取得したスロットIDの1番目を指定）
				uint session = 0;
				// PKCS#11 requires CKF_SERIAL_SESSION on every session; with no read-write flag
				// the session is read-only, which is why the state checks compare with
				// CKS_RO_USER_FUNCTIONS.
				err = p.C_OpenSession(slot[0], (uint)CKF.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session);
				AppServer.InfoLog(string.Format("[C_OpenSession]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_TOKEN_NOT_PRESENT)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";
					else if (err == CKR.CKR_TOKEN_NOT_RECOGNIZED)
						resultNature = "カードリーダに不正なICカードが挿入されています。";

					throw new Exception(string.Format("[C_OpenSession]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_GetSessionInfo 呼び出し（取得したセッションIDを指定）
				CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();
				err = p.C_GetSessionInfo(session, ref sessionInfo);
				AppServer.InfoLog(string.Format("[C_GetSessionInfo]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_GetSessionInfo]失敗{0}", PKCS11.ToResultString(err)));
				// Logged before C_Login, so this normally reports logged out; the same check after
				// login should report logged in.
				AppServer.InfoLog(string.Format("セッション状態:{0}", ((sessionInfo.State == (uint)CKS.CKS_RO_USER_FUNCTIONS) ? "ログイン" : "ログアウト")));

				// C_Login 呼び出し（取得したセッションIDを指定）
				// ユーザ認証
				string pin = "1234"; // 暗証番号
				// The PIN is sent as UTF-8 bytes under CKU_USER, the ordinary user role.
				byte[] pinB = System.Text.Encoding.UTF8.GetBytes(pin);
				err = p.C_Login(session, (uint)CKU.CKU_USER, pinB, Convert.ToUInt32(pin.Length));
				AppServer.InfoLog(string.Format("[C_Login]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					// A card pulled out at this point can also show up as an invalid session
					// handle, and the PIN error codes get their own explanations.
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";
					else if (err == CKR.CKR_PIN_INCORRECT)
						resultNature = "指定されたPINが誤っています。";
					else if (err == CKR.CKR_PIN_LOCKED)
						resultNature = "指定されたPINはロックされており、使用できません。";

					throw new Exception(string.Format("[C_OpenSession]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_GetSessionInfo 呼び出し（取得したセッションIDを指定）
				sessionInfo = new CK_SESSION_INFO();
				err = p.C_GetSessionInfo(session, ref sessionInfo);
				AppServer.InfoLog(string.Format("[C_GetSessionInfo]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_GetSessionInfo]失敗{0}", PKCS11.ToResultString(err)));
				AppServer.InfoLog(string.Format("セッション状態:{0}", ((sessionInfo.State == (uint)CKS.CKS_RO_USER_FUNCTIONS) ? "ログイン" : "ログアウト")));

				// C_FindObjectsInit 呼び出し（取得したセッションIDを指定）
				// 証明書検索
				CK_ATTRIBUTE[] findParam = new CK_ATTRIBUTE[2];
				// The search template matches certificate-class objects stored on the token; the
				// class goes in as a 4-byte unsigned integer in machine byte order, the token flag
				// as a single byte.
				findParam[0] = PKCS11.CreateAttribute(CKA.CKA_CLASS, BitConverter.GetBytes(Convert.ToUInt32(CKO.CKO_CERTIFICATE)));
				findParam[1] = PKCS11.CreateAttribute(CKA.CKA_TOKEN, BitConverter.GetBytes(true));
				err = p.C_FindObjectsInit(session, findParam, Convert.ToUInt32(findParam.Length));
				AppServer.InfoLog(string.Format("[C_FindObjectsInit]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_FindObjectsInit]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_FindObjects 呼び出し（取得したセッションIDを指定）
				// 証明書検索
				uint getCount = 0;
				// Room for two handles: C_FindObjects returns at most two matches and reports in
				// getCount how many it wrote; only obj[0] is used later.
				uint[] obj = new uint[2];
				obj[0] = 0;
				obj[1] = 0;
				err = p.C_FindObjects(session, obj, Convert.ToUInt32(obj.Length), ref getCount);
				AppServer.InfoLog(string.Format("[C_FindObjects]{0}", PKCS11.ToResultString(err)));
				AppServer.InfoLog(string.Format("証明書件数:{0}", getCount));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_FindObjects]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				// Zero matches means there is no certificate on the card, and obj[0] would still
				// be 0.
				if (getCount == 0) throw new Exception("[C_FindObjects]証明書を取得出来ませんでした。");

				// C_FindObjectsFinal 呼び出し（取得したセッションIDを指定）
				// 証明書検索終了
				err = p.C_FindObjectsFinal(session);
				// Closing the search here is needed before the second C_FindObjectsInit below,
				// since a session allows only one active search at a time.
				AppServer.InfoLog(string.Format("[C_FindObjectsFinal]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_FindObjectsFinal]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_GetAttributeValue 呼び出し（取得したセッションIDと、取得した証明書IDの1番目を指定）
				// 証明書を取得
				CK_ATTRIBUTE[] attributeParam = new CK_ATTRIBUTE[2];
				// First pass of a two-call read: null values ask the token only for each
				// attribute's length, which comes back in valueLen.
				attributeParam[0] = PKCS11.CreateAttribute(CKA.CKA_LABEL, null);
				attributeParam[1] = PKCS11.CreateAttribute(CKA.CKA_VALUE, null);
				err = p.C_GetAttributeValue(session, obj[0], attributeParam, Convert.ToUInt32(attributeParam.Length));
				AppServer.InfoLog(string.Format("[C_GetAttributeValue(getLen)]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_GetAttributeValue(getLen)]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				// A zero length for CKA_VALUE means there is no certificate body to read.
				if (attributeParam[1].valueLen == 0) throw new Exception("[C_GetAttributeValue(getLen)]証明書を取得出来ませんでした。");
				// Buffers of exactly the reported sizes are allocated, and the same call is
				// repeated to fill them.
				for (int i = 0; i < attributeParam.Length; i++) attributeParam[i].value = UnmanagedMemory.Allocate(Convert.ToInt32(attributeParam[i].valueLen));
				err = p.C_GetAttributeValue(session, obj[0], attributeParam, Convert.ToUInt32(attributeParam.Length));
				AppServer.InfoLog(string.Format("[C_GetAttributeValue(getValue)]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_GetAttributeValue(getValue)]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				// The token data is copied into managed arrays before the unmanaged buffers are
				// released a few lines below.
				byte[] certName = UnmanagedMemory.Read(attributeParam[0].value, Convert.ToInt32(attributeParam[0].valueLen));
				byte[] certValue = UnmanagedMemory.Read(attributeParam[1].value, Convert.ToInt32(attributeParam[1].valueLen));
				AppServer.InfoLog(string.Format("証明書の説明:{0}", System.Text.Encoding.UTF8.GetString(certName)));
				AppServer.DebugLog(string.Format("証明書の値(Base64):{0}", Convert.ToBase64String(certValue)));
				// Releases the value buffers of both templates now that their contents have been
				// copied.
				for (int i = 0; i < findParam.Length; i++) UnmanagedMemory.Free(ref findParam[i].value);
				for (int i = 0; i < attributeParam.Length; i++) UnmanagedMemory.Free(ref attributeParam[i].value);

				// 取得した証明書から公開鍵（Modulus＋Exponent）を取得
				System.Security.Cryptography.X509Certificates.X509Certificate2 x = new System.Security.Cryptography.X509Certificates.X509Certificate2(certValue);
				// The cast requires the certificate's key to be an RSACryptoServiceProvider and
				// throws for any other key type; ExportParameters(false) returns only the public
				// modulus and exponent.
				System.Security.Cryptography.RSAParameters rsaParam = ((System.Security.Cryptography.RSACryptoServiceProvider)x.PublicKey.Key).ExportParameters(false);
				AppServer.DebugLog(string.Format("Modulus:{0}", Convert.ToBase64String(rsaParam.Modulus)));
				AppServer.DebugLog(string.Format("Exponent:{0}", Convert.ToBase64String(rsaParam.Exponent)));

				// C_FindObjectsInit 呼び出し（取得したセッションIDと、取得した公開鍵を指定）
				// 秘密鍵検索
				findParam = new CK_ATTRIBUTE[4];
				// The private key is matched on the certificate's modulus and exponent, which ties
				// it to that certificate rather than to any key on the card.
				findParam[0] = PKCS11.CreateAttribute(CKA.CKA_CLASS, BitConverter.GetBytes(Convert.ToUInt32(CKO.CKO_PRIVATE_KEY)));
				findParam[1] = PKCS11.CreateAttribute(CKA.CKA_PUBLIC_EXPONENT, rsaParam.Exponent);
				findParam[2] = PKCS11.CreateAttribute(CKA.CKA_MODULUS, rsaParam.Modulus);
				findParam[3] = PKCS11.CreateAttribute(CKA.CKA_TOKEN, BitConverter.GetBytes(true));
				err = p.C_FindObjectsInit(session, findParam, Convert.ToUInt32(findParam.Length));
				AppServer.InfoLog(string.Format("[C_FindObjectsInit]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_FindObjectsInit]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_FindObjects 呼び出し（取得したセッションIDを指定）
				// 秘密鍵検索
				getCount = 0;
				obj = new uint[2];
				obj[0] = 0;
				obj[1] = 0;
				// Same two-handle search as for the certificate; obj[0] becomes the key handle
				// that C_SignInit uses.
				err = p.C_FindObjects(session, obj, Convert.ToUInt32(obj.Length), ref getCount);
				AppServer.InfoLog(string.Format("[C_FindObjects]{0}", PKCS11.ToResultString(err)));
				AppServer.InfoLog(string.Format("秘密鍵件数:{0}", getCount));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_FindObjects]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				if (getCount == 0) throw new Exception("[C_FindObjects]秘密鍵を取得出来ませんでした。");

				// C_FindObjectsFinal 呼び出し（取得したセッションIDを指定）
				// 秘密鍵検索終了
				err = p.C_FindObjectsFinal(session);
				AppServer.InfoLog(string.Format("[C_FindObjectsFinal]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_FindObjectsFinal]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				// Frees the value buffers of the key search template once the search is finished.
				for (int i = 0; i < findParam.Length; i++) UnmanagedMemory.Free(ref findParam[i].value);

				// C_SignInit 呼び出し（取得したセッションIDと、取得した秘密鍵IDの1番目を指定）
				// 署名初期化
				CK_MECHANISM mech = new CK_MECHANISM();
				// CKM_RSA_PKCS takes no mechanism parameter, so the pointer and length are left
				// empty.
				mech.Mechanism = Convert.ToUInt32(CKM.CKM_RSA_PKCS);
				mech.Parameter = IntPtr.Zero;
				mech.ParameterLen = 0;
				err = p.C_SignInit(session, ref mech, obj[0]);
				AppServer.InfoLog(string.Format("[C_SignInit]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_SignInit]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_Sign 呼び出し（取得したセッションIDと、署名対象のデータを指定）
				// 署名を取得
				byte[] sign = System.Text.Encoding.UTF8.GetBytes("test");
				uint signLen = 0;
				// Length query: a null output buffer makes C_Sign return only the needed size in
				// signLen and keeps the signing operation open for the second call.
				err = p.C_Sign(session, sign, Convert.ToUInt32(sign.Length), null, ref signLen);
				AppServer.InfoLog(string.Format("[C_Sign(getLen)]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_Sign(getLen)]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}
				if (signLen == 0) throw new Exception("[C_Sign(getLen)]署名に失敗しました。");
				// The buffer is sized from the query; the second call writes the signature into it
				// and ends the signing operation.
				byte[] signResult = new byte[signLen];
				err = p.C_Sign(session, sign, Convert.ToUInt32(sign.Length), signResult, ref signLen);
				AppServer.InfoLog(string.Format("[C_Sign(getValue)]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK)
				{
					// わかりやすい説明を加える
					string resultNature = string.Empty;
					if (err == CKR.CKR_DEVICE_REMOVED || err == CKR.CKR_SESSION_HANDLE_INVALID)
						resultNature = "カードリーダにICカードが挿入されていない、または抜かれています。";

					throw new Exception(string.Format("[C_Sign(getValue)]失敗{0}{1}", PKCS11.ToResultString(err), resultNature));
				}

				// C_Logout 呼び出し（取得したセッションIDを指定）
				err = p.C_Logout(session);
				// Logout, session close and C_Finalize undo the setup steps in reverse order, and
				// each failure still throws like the steps above.
				AppServer.InfoLog(string.Format("[C_Logout]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_Logout]失敗{0}", PKCS11.ToResultString(err)));

				// C_CloseSession 呼び出し（取得したセッションIDを指定）
				err = p.C_CloseSession(session);
				AppServer.InfoLog(string.Format("[C_CloseSession]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_CloseSession]失敗{0}", PKCS11.ToResultString(err)));

				// C_Finalize 呼び出し
				err = p.C_Finalize(IntPtr.Zero);
				AppServer.InfoLog(string.Format("[C_Finalize]{0}", PKCS11.ToResultString(err)));
				if (err != CKR.CKR_OK) throw new Exception(string.Format("[C_Finalize]失敗{0}", PKCS11.ToResultString(err)));
			}
		}
	}
}
