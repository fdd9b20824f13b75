/*
 * Finds, loads and drives a PKCS#11 smart-card library so the program can pick a signing
 * certificate from the card and sign data with the matching private key. Initialize reads a
 * key=value definition file from the common program-files folders to get the library path. Load
 * binds that library and reads its function list. Login finds a slot with a card, opens a session
 * and logs in with the PIN. GetCertificate and Sign then search the card objects over that
 * session. The calls must run in this order, because every card call passes a function pointer
 * from ckFunctionList and, after Login, the handle held in session; CloseSession and UnLoad
 * release these again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuavoNor
{
    /// <summary>
    /// ICカードアクセスモジュールクラス（PKCS#11対応版）
    /// </summary>
    public class ICCard
    {
        /// <summary>
        /// ライブラリロード定義ファイル格納ディレクトリ名
        /// </summary>
        private readonly string LoadDefineFileDir;

        /// <summary>
        /// ライブラリロード定義ファイル名
        /// </summary>
        private readonly string LoadDefineFileName;

        /// <summary>
        /// 使用するライブラリのパス
        /// </summary>
        private string UseLibPath;

        /// <summary>
        /// PKCS#11クラスのインスタンス
        /// </summary>
        private PKCS11 pkcs11;

        /// <summary>
        /// セッションクラスのインスタンス
        /// </summary>
        private Session session;

        /// <summary>
        /// ICカードの暗証番号
        /// </summary>
        private string pin;

        /// <summary>
        /// PKCS#11ライブラリが保持している関数一覧
        /// </summary>
        private CK_FUNCTION_LIST ckFunctionList;

        /// <summary>
        /// PKCS#11ライブラリが保持しているセッション情報
        /// </summary>
        private class Session
        {
            public Session()
            {
            }
            public Session(uint slotId, uint session)
            {
                this.slotId = slotId;
                this.session = session;
                // A freshly opened session never counts as logged in; Login sets this flag only
                // after C_Login returns CKR_OK and IsValidSession confirms the user state.
                this.login = false;
            }
            public uint slotId
            {
                get;
                set;
            }
            /// <summary>
            /// Handle returned by C_OpenSession. Every card call from Login onward, including the
            /// searches in GetCertificate and Sign, passes this handle.
            /// </summary>
            public uint session
            {
                get;
                set;
            }
            /// <summary>
            /// Lets Login know to call C_Logout before logging in again on the same handle, for
            /// example when the caller passes a different PIN.
            /// </summary>
            public bool login
            {
                get;
                set;
            }
        }

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ICCard()
        {
            // A relative path only; Initialize joins it under each common program-files folder and
            // appends LoadDefineFileName to build the candidate definition files.
            LoadDefineFileDir = "e-gov_app" + Path.DirectorySeparatorChar + "load_path";
            LoadDefineFileName = "default.dat";
        }

        #endregion

        #region 初期化メソッド

        /// <summary>
        /// 初期化メソッド
        /// </summary>
        public void Initialize()
        {
            // Tries each candidate definition file in order and keeps the library path from the
            // first file whose path entry names an existing file. The catch rethrows unchanged, so
            // I/O and parse errors reach the caller with their original type and stack.
            try
            {
                // PKCS#11ライブラリのロード定義ファイルの場所
                List<String> loadDefineFiles = new List<string>();
                // The CommonProgramFiles candidate is tried before the CommonProgramFilesX86 one,
                // so if both hold a usable definition, the first one wins.
                loadDefineFiles.Add(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + Path.DirectorySeparatorChar + LoadDefineFileDir + Path.DirectorySeparatorChar + LoadDefineFileName);
                loadDefineFiles.Add(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFilesX86) + Path.DirectorySeparatorChar + LoadDefineFileDir + Path.DirectorySeparatorChar + LoadDefineFileName);

                bool libSet = false;
                for (int i = 0; i < loadDefineFiles.Count; i++)
                {
                    AppServer.InfoLog(String.Format("ロード情報定義ファイル[{0}]:{1}", i, loadDefineFiles[i]));
                    if (File.Exists(loadDefineFiles[i]))
                    {
                        Dictionary<String, String> loadDefine = new Dictionary<string, string>();
                        using (StreamReader sr = new StreamReader(loadDefineFiles[i]))
                        {
                            // Reads every line until Peek reports end of stream; each line becomes
                            // one dictionary entry.
                            while (sr.Peek() != -1)
                            {
                                String line = sr.ReadLine();
                                int indexOfEqual = line.IndexOf("=");
                                // Splits at the first '='. For example "path=lib/p11.dll" gives
                                // key "path" and value "lib/p11.dll", "a=b=c" gives key "a" and
                                // value "b=c", and a line with no '=' becomes a key with an empty
                                // value. Dictionary.Add throws ArgumentException on a repeated
                                // key, such as two lines both reading "path=...", and that aborts
                                // Initialize.
                                loadDefine.Add(indexOfEqual >= 0 ? line.Substring(0, indexOfEqual) : line, indexOfEqual >= 0 ? line.Substring(indexOfEqual + 1) : "");
                            }
                            sr.Close();
                        }
                        String value;
                        // Missing keys yield empty strings. In this method name is only logged;
                        // path alone decides whether this file is used.
                        String name = loadDefine.TryGetValue("name", out value) ? value : String.Empty; // ライブラリ名
                        String path = loadDefine.TryGetValue("path", out value) ? value : String.Empty; // ライブラリのパス
                        AppServer.InfoLog(String.Format("PKCS#11ライブラリ[name:{0}], [path:{1}]", name, path));
                        // ライブラリが存在する場合
                        if (File.Exists(path))
                        {
                            // A missing or nonexistent path does not fail here; the loop moves on
                            // to the next candidate file.
                            libSet = true;
                            this.UseLibPath = path;
                            break;
                        }
                    }
                }
                // Reached when neither definition file exists or neither names an existing library
                // file; UseLibPath then stays unset and Load must not be called.
                if (!libSet)
                {
                    throw new Exception("PKCS#11ライブラリが見つかりませんでした。");
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region ライブラリ

        /// <summary>
        /// ライブラリをロード
        /// </summary>
        public void Load()
        {
            // 指定されたライブラリを使用して、PKCS#11クラスのインスタンスを生成
            this.pkcs11 = new PKCS11(this.UseLibPath);

            // Needs UseLibPath from Initialize. The function list is copied once into
            // ckFunctionList, and its entries are the function pointers handed to every later
            // PKCS11 wrapper call in this class, so each method below depends on Load having
            // succeeded.
            CKR ret = CKR.CKR_OK;
            IntPtr funcList = IntPtr.Zero;

            // PKCS#11ライブラリの関数一覧を取得
            ret = this.pkcs11.C_GetFunctionList(out funcList);
            AppServer.InfoLog("[C_GetFunctionList]" + PKCS11.ToResultString(ret));

            // 取得出来なかった場合
            if (ret != CKR.CKR_OK)
            {
                throw new Exception("PKCS#11ライブラリのロードに失敗しました。([C_GetFunctionList]" + PKCS11.ToResultString(ret) + ")");
            }

            // 取得したメモリ領域から、結果を構造体に格納
            this.ckFunctionList = (CK_FUNCTION_LIST)UnmanagedMemory.Read(funcList, typeof(CK_FUNCTION_LIST));

            // PKCS#11ライブラリの初期化
            ret = this.pkcs11.C_Initialize(IntPtr.Zero, this.ckFunctionList.C_Initialize);
            // A zero initialization-argument pointer, per PKCS#11, tells the library that the
            // application will not call it from several threads at once.
            AppServer.InfoLog("[C_Initialize]" + PKCS11.ToResultString(ret));
            // 初期化に失敗した場合
            if (ret != CKR.CKR_OK)
            {
                throw new Exception("PKCS#11ライブラリのロードに失敗しました。([C_Initialize]" + PKCS11.ToResultString(ret) + ")");
            }

            // PKCS#11ライブラリの情報を取得
            CK_INFO pInfo = new CK_INFO();
            // The library info is only logged, yet a failure here still aborts the load with an
            // exception.
            ret = this.pkcs11.C_GetInfo(ref pInfo, this.ckFunctionList.C_GetInfo);
            AppServer.InfoLog("[C_GetInfo]" + PKCS11.ToResultString(ret));
            // ライブラリの情報が取得出来なかった場合
            if (ret != CKR.CKR_OK)
            {
                throw new Exception("PKCS#11ライブラリのロードに失敗しました。([C_GetInfo]" + PKCS11.ToResultString(ret) + ")");
            }

            // ライブラリの情報をログ出力
            AppServer.InfoLog("ライブラリ情報:" + pInfo.ToString());
        }

        /// <summary>
        /// ライブラリをアンロード
        /// </summary>
        public void UnLoad()
        {
            CKR ret = CKR.CKR_OK;
            if (this.pkcs11 != null)
            {
                // The result of C_Finalize is only logged; Dispose runs whatever it returns. If
                // Load never created the PKCS11 instance, UnLoad does nothing.
                ret = this.pkcs11.C_Finalize(IntPtr.Zero, this.ckFunctionList.C_Finalize);
                AppServer.InfoLog("[C_Finalize]" + PKCS11.ToResultString(ret));
                this.pkcs11.Dispose();
            }
        }

        #endregion

        #region ICカードアクセス

        /// <summary>
        /// ICカードにログインする
        /// </summary>
        /// <param name="pin">暗証番号</param>
        public void Login(string pin)
        {
            // Returns normally only when the card is logged in; every other outcome throws with a
            // user-facing message. It makes up to three passes. Each pass opens a session if none
            // is held, logs out if the session is flagged as logged in, then calls C_Login. The
            // value of ret when the loop ends selects the error message at the bottom.
            CKR ret = CKR.CKR_OK;

            // スロットに接続出来ているセッションが有効であり、ICカードへのログイン済で、かつ暗証番号が一緒であれば
            if (this.IsValidSession() && pin.Equals(this.pin))
            {
                // The early return needs a logged-in session and the same PIN as the last
                // successful login. A different PIN falls through and logs in again on the
                // existing session.
                AppServer.InfoLog("ログイン中");
                return;
            }

            // ログイン処理を最大3回実行
            for (int i = 0; i < 3; i++)
            {
                // スロットに接続可能なセッションが存在しない場合
                if (this.session == null)
                {
                    // Entered on the first pass and again after a CloseSession that cleared
                    // session, so a lost card or handle causes a fresh slot scan on the next pass.
                    try
                    {
                        // スロット一覧を取得
                        uint slotCount = 0;
                        // Uses the PKCS#11 two-call pattern: a null array returns only the count.
                        // The true flag limits the list to slots that currently hold a token, so
                        // an empty reader gives a count of 0.
                        ret = this.pkcs11.C_GetSlotList(true, null, ref slotCount, this.ckFunctionList.C_GetSlotList);
                        AppServer.InfoLog("[C_GetSlotList(getCount)]" + PKCS11.ToResultString(ret));
                        AppServer.InfoLog("スロット数:" + slotCount);
                        if (ret != CKR.CKR_OK)
                        {
                            throw new Exception("[C_GetSlotList(getCount)]失敗" + PKCS11.ToResultString(ret));
                        }
                        // Zero slots throws into the catch below, which ends all passes with ret
                        // still CKR_OK; the final switch has no case for that, so the default
                        // message is shown.
                        if (slotCount == 0)
                        {
                            throw new Exception("[C_GetSlotList(getCount)]スロット数が取得出来ませんでした。");
                        }

                        // The second call fills the array and may update slotCount, but the scan
                        // below walks the array length.
                        uint[] slotIDList = new uint[slotCount];
                        ret = this.pkcs11.C_GetSlotList(true, slotIDList, ref slotCount, this.ckFunctionList.C_GetSlotList);
                        AppServer.InfoLog("[C_GetSlotList(getList)]" + PKCS11.ToResultString(ret));
                        if (ret != CKR.CKR_OK)
                        {
                            throw new Exception("[C_GetSlotList(getList)]失敗" + PKCS11.ToResultString(ret));
                        }

                        // スロットに接続確認
                        for (int j = 0; j < slotIDList.Length; j++)
                        {
                            // Each slot has its own try: a failing slot is logged and the next
                            // slot is tried, and the first slot that opens a session ends the
                            // scan.
                            try
                            {
                                // スロットの情報を取得
                                CK_SLOT_INFO slotInfo = new CK_SLOT_INFO();
                                ret = this.pkcs11.C_GetSlotInfo(slotIDList[j], ref slotInfo, this.ckFunctionList.C_GetSlotInfo);
                                AppServer.InfoLog("[C_GetSlotInfo]" + PKCS11.ToResultString(ret));
                                if (ret != CKR.CKR_OK)
                                {
                                    throw new Exception("[C_GetSlotInfo]失敗" + PKCS11.ToResultString(ret));
                                }
                                // スロットの情報をログ出力
                                AppServer.InfoLog(String.Format("スロット情報{0}:{1}", j, slotInfo.ToString()));

                                // スロットへ接続されているトークンの情報を取得
                                CK_TOKEN_INFO tokenInfo = new CK_TOKEN_INFO();
                                ret = this.pkcs11.C_GetTokenInfo(slotIDList[j], ref tokenInfo, this.ckFunctionList.C_GetTokenInfo);
                                AppServer.InfoLog("[C_GetTokenInfo]" + PKCS11.ToResultString(ret));
                                if (ret != CKR.CKR_OK)
                                {
                                    string strMsg = String.Empty;
                                    if (ret == CKR.CKR_DEVICE_REMOVED || ret == CKR.CKR_TOKEN_NOT_PRESENT)
                                    {
                                        strMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                                    }
                                    else if (ret == CKR.CKR_TOKEN_NOT_RECOGNIZED)
                                    {
                                        strMsg = "カードリーダに不正なICカードが挿入されています。";
                                    }
                                    throw new Exception("[C_GetTokenInfo]失敗" + PKCS11.ToResultString(ret) + strMsg);
                                }
                                // トークンの情報をログ出力
                                AppServer.InfoLog("トークン情報:" + tokenInfo.ToString());

                                // セッションをオープン
                                uint session = 0;
                                // Only CKF_SERIAL_SESSION is passed, which PKCS#11 requires, so
                                // the session is read-only. After a user login a read-only session
                                // reports CKS_RO_USER_FUNCTIONS, and that is the state
                                // IsValidSession tests for.
                                ret = this.pkcs11.C_OpenSession(slotIDList[j], PKCS11.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session, this.ckFunctionList.C_OpenSession);
                                AppServer.InfoLog("[C_OpenSession]" + PKCS11.ToResultString(ret));
                                if (ret != CKR.CKR_OK)
                                {
                                    string strMsg = String.Empty;
                                    if (ret == CKR.CKR_DEVICE_REMOVED || ret == CKR.CKR_TOKEN_NOT_PRESENT)
                                    {
                                        strMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                                    }
                                    else if (ret == CKR.CKR_TOKEN_NOT_RECOGNIZED)
                                    {
                                        strMsg = "カードリーダに不正なICカードが挿入されています。";
                                    }
                                    throw new Exception("[C_OpenSession]失敗" + PKCS11.ToResultString(ret) + strMsg);
                                }

                                // 処理状態を保持
                                this.session = new Session(slotIDList[j], session);
                                break;
                            }
                            catch (Exception ex)
                            {
                                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                                continue;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // This break leaves the three-pass loop, not just the slot scan, so a
                        // failing slot list goes straight to the error switch with ret holding
                        // that call's code.
                        AppServer.ErrorLog(ex.Message, ex.StackTrace);
                        break;
                    }

                }
                // No slot yielded a session, so the passes stop; ret holds the code from the last
                // failing card call, for example CKR_TOKEN_NOT_PRESENT when the only reader has no
                // card.
                if (this.session == null)
                {
                    break;
                }

                // ICカードへログインしている場合
                if (this.session.login)
                {
                    // ログアウト処理
                    ret = this.pkcs11.C_Logout(this.session.session, this.ckFunctionList.C_Logout);
                    // Logging out first matters because PKCS#11 returns CKR_USER_ALREADY_LOGGED_IN
                    // when C_Login is called on a session that is already logged in.
                    AppServer.InfoLog("[C_Logout]" + PKCS11.ToResultString(ret));
                    if (ret != CKR.CKR_OK)
                    {
                        // ログアウトが失敗するということは、ログイン状態はfalseになっているということ
                        AppServer.DebugLog("ログアウトが失敗しているので、ログイン状態をfalseに設定");
                        this.session.login = false;
                    }
                }

                // ICカードにログイン
                byte[] objPin = Encoding.UTF8.GetBytes(pin);
                // The PIN is passed as UTF-8 bytes with their byte count. CKU_USER is the normal
                // user, matching the CKS_RO_USER_FUNCTIONS check in IsValidSession.
                ret = this.pkcs11.C_Login(this.session.session, (uint)CKU.CKU_USER, objPin, Convert.ToUInt32(objPin.Length), this.ckFunctionList.C_Login);
                // The outcome decides the next step: a lost device or invalid handle, and a closed
                // session, drop the session and start another pass. CKR_OK returns only if the
                // user state is confirmed. Any other code ends the loop and is reported below.
                AppServer.InfoLog("[C_Login]" + PKCS11.ToResultString(ret));

                switch (ret)
                {
                    // カードリーダにICカードを挿していないか、抜かれている場合、セッションを開き直してログイン3回ループを継続
                    case CKR.CKR_DEVICE_REMOVED:
                    case CKR.CKR_SESSION_HANDLE_INVALID:
                        AppServer.InfoLog("カードリーダにICカードが挿入されていない、または抜かれています。");
                        CloseSession();
                        continue;
                    // ログイン完了時は処理を終了
                    case CKR.CKR_OK:
                        // If C_Login succeeded but the session is not in the user state, this
                        // break and the one after the switch end the loop. IsValidSession keeps
                        // its own local result, so ret here is still CKR_OK and the default
                        // message is used.
                        if (this.IsValidSession())
                        {
                            // The PIN is kept so a later Login with the same PIN can return at
                            // once.
                            this.pin = pin;
                            this.session.login = true;
                            AppServer.InfoLog("ログイン成功");
                            return;
                        }
                        break;
                    // ログイン処理中にセッションが閉じられた場合、セッションを開き直してログイン3回ループを継続
                    case CKR.CKR_SESSION_CLOSED:
                        AppServer.InfoLog("ログイン処理中にセッションが閉じられました。");
                        CloseSession();
                        continue;

                }

                // その他の場合はループを抜けて、戻り値判定へ
                break;
            }

            // ICカードへのログインエラーの場合
            string strMessage;
            // Turns the final code into the thrown message. For example, three passes that each
            // end in CKR_DEVICE_REMOVED leave ret at that code and show the reader-detached
            // message; session is already null then, so no close follows.
            switch (ret)
            {
                case CKR.CKR_GENERAL_ERROR:
                    strMessage = "原因不明のエラーが発生しました。";
                    break;
                case CKR.CKR_FUNCTION_FAILED:
                case CKR.CKR_DEVICE_ERROR:
                    strMessage = "ICカードリーダが正しく接続されているか確認して下さい。";
                    break;
                case CKR.CKR_DEVICE_REMOVED:
                    strMessage = "ICカードリーダが外れています。";
                    break;
                case CKR.CKR_SESSION_HANDLE_INVALID:
                    strMessage = "セッションハンドルが不正です。";
                    break;
                case CKR.CKR_SESSION_CLOSED:
                    strMessage = "セッションが閉じています。";
                    break;
                case CKR.CKR_USER_PIN_NOT_INITIALIZED:
                    strMessage = "通常利用者のPIN番号が初期化されていません。";
                    break;
                case CKR.CKR_USER_ALREADY_LOGGED_IN:
                case CKR.CKR_USER_ANOTHER_ALREADY_LOGGED_IN:
                    strMessage = "ICカードを使用中のアプリケーションが存在します。";
                    break;
                case CKR.CKR_PIN_LEN_RANGE:
                    strMessage = "PIN番号の長さが不正です。";
                    break;
                case CKR.CKR_PIN_LOCKED:
                    strMessage = "指定されたPINはロックされています。";
                    break;
                case CKR.CKR_PIN_INCORRECT:
                    strMessage = "PIN番号が不正です.";
                    break;
                case CKR.CKR_TOKEN_NOT_PRESENT:
                case CKR.CKR_TOKEN_NOT_RECOGNIZED:
                    strMessage = "ICカードが見つかりませんでした。ICカードを挿して下さい。";
                    break;
                case CKR.CKR_SESSION_COUNT:
                    strMessage = "これ以上セッションを開くことができませんでした。";
                    break;
                case CKR.CKR_DEVICE_MEMORY:
                    strMessage = "デバイスがメモリ不足になりました。";
                    break;
                case CKR.CKR_HOST_MEMORY:
                    strMessage = "メモリが足りません。";
                    break;
                default:
                    strMessage = "エラーが発生しました。";
                    break;
            }

            // Any session still open after a failure is closed, so the next Login starts from a
            // fresh slot scan.
            if (this.session != null)
                CloseSession();
            throw new Exception(strMessage);   // 共通戻り値は使用せず、Exception を使用
        }

        /// <summary>
        /// 接続しているセッションが有効であるか確認する
        /// </summary>
        /// <returns>有効の場合はtrue</returns>
        public bool IsValidSession()
        {
            // Returns true only when a session is held, C_GetSessionInfo succeeds and the state is
            // CKS_RO_USER_FUNCTIONS. A session that is open but not logged in returns false, so
            // true means logged in, not just open. Neither session nor its login flag is changed
            // here.
            CKR ret = CKR.CKR_OK;

            // セッションが存在しない場合は
            if (this.session == null)
            {
                return false;
            }

            CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();
            ret = this.pkcs11.C_GetSessionInfo(this.session.session, ref sessionInfo, this.ckFunctionList.C_GetSessionInfo);
            AppServer.InfoLog("[C_GetSessionInfo]" + PKCS11.ToResultString(ret));
            if (ret != CKR.CKR_OK)
            {
                AppServer.DebugLog("セッションが有効ではないため、ログアウトを返却(" + "[C_GetSessionInfo]" + PKCS11.ToResultString(ret) + ")");
                return false;
            }
            AppServer.InfoLog("セッション状態:" + (sessionInfo.State == PKCS11.CKS_RO_USER_FUNCTIONS ? "ログイン" : "ログアウト"));

            // ログインしていない場合
            if (sessionInfo.State != PKCS11.CKS_RO_USER_FUNCTIONS)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// スロットのセッションを閉じる
        /// </summary>
        public void CloseSession()
        {
            // The field is cleared whatever C_CloseSession returns, so later calls treat the card
            // as having no session. Calling this with no session does nothing.
            CKR ret = CKR.CKR_OK;
            if (this.session != null)
            {
                ret = this.pkcs11.C_CloseSession(this.session.session, this.ckFunctionList.C_CloseSession);
                AppServer.InfoLog("[C_CloseSession]" + PKCS11.ToResultString(ret));
                this.session = null;
            }
        }

        #endregion

        #region 証明書取得

        /// <summary>
        /// 署名用電子証明書を取得する
        /// </summary>
        /// <returns>証明書</returns>
        public X509Certificate2 GetCertificate()
        {
            // Needs a session from Login. It first collects every certificate object on the token,
            // then returns the first one for which a private key with the same RSA modulus and
            // exponent exists. Any failure is logged and replaced by one generic exception, and
            // the finally block frees every unmanaged attribute buffer.
            CKR result = CKR.CKR_OK;

            // 検索条件の属性
            CK_ATTRIBUTE[] attrTargetSearch = new CK_ATTRIBUTE[2];

            // 属性値問い合わせ用
            CK_ATTRIBUTE[] attrTargetQuery = new CK_ATTRIBUTE[2];

            // 秘密鍵検索用
            CK_ATTRIBUTE[] attrPrivateKeySearch = new CK_ATTRIBUTE[4];

            // 証明書リスト
            var certificateList = new List<X509Certificate2>();

            // The search template matches token-resident objects of class certificate; the class
            // goes in as the four bytes of a UInt32 and the token flag as one byte.
            try
            {
                // 証明書を検索する条件を設定
                // 属性
                attrTargetSearch[0] = PKCS11.CreateAttribute(CKA.CKA_CLASS, BitConverter.GetBytes(Convert.ToUInt32(CKO.CKO_CERTIFICATE)));
                // 値
                attrTargetSearch[1] = PKCS11.CreateAttribute(CKA.CKA_TOKEN, BitConverter.GetBytes(true));

                // 検索条件を設定
                result = this.pkcs11.C_FindObjectsInit(this.session.session, attrTargetSearch, Convert.ToUInt32(attrTargetSearch.Length), this.ckFunctionList.C_FindObjectsInit);
                // PKCS#11 allows one active search per session, so this search has to end with
                // C_FindObjectsFinal before the private-key searches below can start.
                AppServer.InfoLog("[C_FindObjectsInit]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_FindObjectsInit]失敗" + PKCS11.ToResultString(result) + errMsg);
                }

                // 検索条件に合致した情報をすべて取得
                while (true)
                {
                    // Handles are fetched one at a time; a call that returns a count of 0 means
                    // the search is exhausted.
                    uint objectCount = 0;
                    uint[] objectHandle = new uint[1];
                    objectHandle[0] = 0;

                    // 検索
                    result = this.pkcs11.C_FindObjects(this.session.session, objectHandle, Convert.ToUInt32(objectHandle.Length), ref objectCount, this.ckFunctionList.C_FindObjects);
                    AppServer.InfoLog("[C_FindObjects]" + PKCS11.ToResultString(result));
                    AppServer.InfoLog("証明書検索結果:" + objectCount);
                    if (result != CKR.CKR_OK)
                    {
                        string errMsg = string.Empty;
                        if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                        {
                            errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                        }
                        throw new Exception("[C_FindObjects]失敗" + PKCS11.ToResultString(result) + errMsg);
                    }

                    if (objectCount == 0)
                    {
                        break;
                    }

                    // 前の証明書で確保した領域を解放
                    for (int j = 0; j < attrTargetQuery.Length; j++)
                    {
                        // The query array is reused for each certificate, so the buffers allocated
                        // for the previous certificate are released before new attributes are
                        // created.
                        UnmanagedMemory.Free(ref attrTargetQuery[j].value);
                    }

                    // 証明書の問い合わせ条件を設定（長さ取得用）
                    // 属性
                    attrTargetQuery[0] = PKCS11.CreateAttribute(CKA.CKA_LABEL, null);
                    // With a null value pointer, C_GetAttributeValue only reports each attribute's
                    // length; the buffers are allocated afterwards from those lengths.
                    attrTargetQuery[1] = PKCS11.CreateAttribute(CKA.CKA_VALUE, null);

                    // 証明書情報の属性値を取得
                    result = this.pkcs11.C_GetAttributeValue(this.session.session, objectHandle[0], attrTargetQuery, Convert.ToUInt32(attrTargetQuery.Length), this.ckFunctionList.C_GetAttributeValue);
                    AppServer.InfoLog("[C_GetAttributeValue(getLen)]" + PKCS11.ToResultString(result));
                    if (result != CKR.CKR_OK)
                    {
                        string errMsg = string.Empty;
                        if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                        {
                            errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                        }
                        throw new Exception("[C_GetAttributeValue(getLen)]失敗" + PKCS11.ToResultString(result) + errMsg);
                    }

                    // 長さ確認（値が取得出来ない場合は長さが0となる）
                    if (attrTargetQuery[1].valueLen == 0)
                    {
                        // A zero-length CKA_VALUE means the certificate body cannot be read, and
                        // this aborts the whole method rather than skipping the object.
                        throw new Exception("[C_GetAttrbuteValue(getLen)]証明書を取得出来ませんでした。");
                    }

                    // 取得した長さ分領域を確保し、実データを取得
                    for (int j = 0; j < attrTargetQuery.Length; j++)
                    {
                        // Each buffer gets exactly the length from the first call, and the second
                        // call fills them.
                        attrTargetQuery[j].value = UnmanagedMemory.Allocate(Convert.ToInt32(attrTargetQuery[j].valueLen));
                    }
                    result = this.pkcs11.C_GetAttributeValue(this.session.session, objectHandle[0], attrTargetQuery, Convert.ToUInt32(attrTargetQuery.Length), this.ckFunctionList.C_GetAttributeValue);
                    AppServer.InfoLog("[C_GetAttributeValue(getValue)]" + PKCS11.ToResultString(result));
                    if (result != CKR.CKR_OK)
                    {
                        string errMsg = string.Empty;
                        if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                        {
                            errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                        }
                        throw new Exception("[C_GetAttributeValue(getValue)]失敗" + PKCS11.ToResultString(result) + errMsg);
                    }
                    // The bytes are copied into managed arrays, so the unmanaged buffers can be
                    // freed on the next pass or in finally.
                    byte[] CerLabel = UnmanagedMemory.Read(attrTargetQuery[0].value, Convert.ToInt32(attrTargetQuery[0].valueLen));
                    byte[] CerValue = UnmanagedMemory.Read(attrTargetQuery[1].value, Convert.ToInt32(attrTargetQuery[1].valueLen));

                    // The label is only logged; it is decoded as UTF-8, the encoding PKCS#11 uses
                    // for labels.
                    AppServer.InfoLog("証明書の説明:" + Encoding.UTF8.GetString(CerLabel));

                    // 該当する証明書を保持
                    certificateList.Add(new X509Certificate2(CerValue));

                }

                // Ends the certificate search so that the per-certificate private-key searches can
                // begin on the same session.
                result = this.pkcs11.C_FindObjectsFinal(this.session.session, this.ckFunctionList.C_FindObjectsFinal);
                AppServer.InfoLog("[C_FindObjectsFinal]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_FindObjectsFinal]失敗" + PKCS11.ToResultString(result) + errMsg);
                }

                // An empty token lands here; like every throw in this block, it is caught below
                // and rethrown as the generic message.
                if (certificateList.Count == 0)
                {
                    throw new Exception("[C_FindObjects]証明書を取得出来ませんでした。");
                }

                // 証明書を精査
                // 秘密鍵 と 証明書 は一対であるという前提
                bool isFound = false;

                // 取得した証明書の一覧分ループ
                int i;
                // Certificates are checked in the order the token returned them. For example, with
                // two certificates where only the second has a key on the card, the loop breaks
                // with i = 1 and that certificate is returned.
                for (i = 0; i < certificateList.Count; i++)
                {
                    AppServer.DebugLog("証明書 " + (i + 1) + " 件目");

                    // Only the public parameters are exported. They form the key-search template
                    // and are logged in Base64.
                    var rsaParam = ((System.Security.Cryptography.RSACryptoServiceProvider)certificateList[i].PublicKey.Key).ExportParameters(false);
                    AppServer.DebugLog("Modulus:" + Convert.ToBase64String(rsaParam.Modulus));
                    AppServer.DebugLog("Exponent:" + Convert.ToBase64String(rsaParam.Exponent));

                    // 前の証明書で確保した領域を解放
                    for (int j = 0; j < attrPrivateKeySearch.Length; j++)
                    {
                        UnmanagedMemory.Free(ref attrPrivateKeySearch[j].value);
                    }
                    attrPrivateKeySearch[0] = PKCS11.CreateAttribute(CKA.CKA_CLASS, BitConverter.GetBytes(Convert.ToUInt32(CKO.CKO_PRIVATE_KEY)));
                    // .NET holds modulus and exponent as unsigned big-endian bytes, the same form
                    // PKCS#11 uses for big-integer attributes, so they are passed without
                    // conversion.
                    attrPrivateKeySearch[1] = PKCS11.CreateAttribute(CKA.CKA_PUBLIC_EXPONENT, rsaParam.Exponent);
                    attrPrivateKeySearch[2] = PKCS11.CreateAttribute(CKA.CKA_MODULUS, rsaParam.Modulus);
                    attrPrivateKeySearch[3] = PKCS11.CreateAttribute(CKA.CKA_TOKEN, BitConverter.GetBytes(true));

                    result = this.pkcs11.C_FindObjectsInit(this.session.session, attrPrivateKeySearch, Convert.ToUInt32(attrPrivateKeySearch.Length), this.ckFunctionList.C_FindObjectsInit);
                    AppServer.InfoLog("[C_FindObjectsInit]" + PKCS11.ToResultString(result));
                    if (result != CKR.CKR_OK)
                    {
                        string errMsg = string.Empty;
                        if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                        {
                            errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                        }
                        throw new Exception("[C_FindObjectsInit]失敗" + PKCS11.ToResultString(result) + errMsg);
                    }

                    uint objCount = 0;
                    // Room for two handles, though only whether objCount is at least 1 matters.
                    uint[] objectHandle = new uint[2];
                    objectHandle[0] = 0;
                    objectHandle[1] = 0;

                    result = this.pkcs11.C_FindObjects(this.session.session, objectHandle, Convert.ToUInt32(objectHandle.Length), ref objCount, this.ckFunctionList.C_FindObjects);
                    AppServer.InfoLog("[C_FindObjects]" + PKCS11.ToResultString(result));
                    AppServer.InfoLog("秘密鍵件数:" + objCount);
                    if (result != CKR.CKR_OK)
                    {
                        string errMsg = string.Empty;
                        if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                        {
                            errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                        }
                        throw new Exception("[C_FindObjects]失敗" + PKCS11.ToResultString(result) + errMsg);
                    }

                    // The key search is ended before the next certificate's C_FindObjectsInit,
                    // keeping one search per session.
                    result = this.pkcs11.C_FindObjectsFinal(this.session.session, this.ckFunctionList.C_FindObjectsFinal);
                    AppServer.InfoLog("[C_FindObjectsFinal]" + PKCS11.ToResultString(result));
                    if (result != CKR.CKR_OK)
                    {
                        string errMsg = string.Empty;
                        if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                        {
                            errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                        }
                        throw new Exception("[C_FindObjectsFinal]失敗" + PKCS11.ToResultString(result) + errMsg);
                    }

                    // 署名用電子証明書の秘密鍵に対する情報が取得出来た場合はループを抜ける
                    // 一致する秘密鍵なしの場合は次の証明書でチェック
                    if (objCount >= 1)

                    {
                        isFound = true;
                        break;
                    }
                }

                if (!isFound)
                {
                    throw new Exception("[C_FindObjects]秘密鍵を保持している電子署名が可能な証明書が、取得出来ませんでした。");
                }

                // i still indexes the matching certificate because the loop left through break.
                return certificateList[i];

            }
            catch (Exception ex)
            {
                // The original message and stack go only to the log; the caller sees the generic
                // message.
                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                throw new Exception("ICカード内の証明書の取得に失敗しました。");
            }
            finally
            {
                // Runs on every exit, including the successful return, so buffers from the last
                // certificate and key searches are released.
                for (int i = 0; i < attrTargetSearch.Length; i++)
                {
                    UnmanagedMemory.Free(ref attrTargetSearch[i].value);
                }
                for (int i = 0; i < attrTargetQuery.Length; i++)
                {
                    UnmanagedMemory.Free(ref attrTargetQuery[i].value);
                }
                for (int i = 0; i < attrPrivateKeySearch.Length; i++)
                {
                    UnmanagedMemory.Free(ref attrPrivateKeySearch[i].value);
                }
            }
        }


        #endregion

        #region 署名

        /// <summary>
        /// 文書に対して署名を行う
        /// </summary>
        /// <param name="SignatureDocument">署名対象文書の内容（バイト配列）</param>
        /// <param name="certificate">ICカードから取得した証明書</param>
        /// <returns>署名値</returns>
        public byte[] Sign(byte[] SignatureDocument, X509Certificate2 certificate)
        {
            // Needs a logged-in session. It finds the card private key whose modulus and exponent
            // match the certificate's public key, in the same way as GetCertificate, and then
            // signs the document with that key. Any failure is logged and rethrown as a generic
            // exception.
            CKR result = CKR.CKR_OK;
            CK_ATTRIBUTE[] attrPrivateKeySearch = new CK_ATTRIBUTE[4];
            try
            {

                var rsaParam = ((System.Security.Cryptography.RSACryptoServiceProvider)certificate.PublicKey.Key).ExportParameters(false);
                AppServer.DebugLog("Modulus:" + Convert.ToBase64String(rsaParam.Modulus));
                AppServer.DebugLog("Exponent:" + Convert.ToBase64String(rsaParam.Exponent));

                attrPrivateKeySearch[0] = PKCS11.CreateAttribute(CKA.CKA_CLASS, BitConverter.GetBytes(Convert.ToUInt32(CKO.CKO_PRIVATE_KEY)));
                attrPrivateKeySearch[1] = PKCS11.CreateAttribute(CKA.CKA_PUBLIC_EXPONENT, rsaParam.Exponent);
                attrPrivateKeySearch[2] = PKCS11.CreateAttribute(CKA.CKA_MODULUS, rsaParam.Modulus);
                attrPrivateKeySearch[3] = PKCS11.CreateAttribute(CKA.CKA_TOKEN, BitConverter.GetBytes(true));

                result = this.pkcs11.C_FindObjectsInit(this.session.session, attrPrivateKeySearch, Convert.ToUInt32(attrPrivateKeySearch.Length), this.ckFunctionList.C_FindObjectsInit);
                AppServer.InfoLog("[C_FindObjectsInit]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_FindObjectsInit]失敗" + PKCS11.ToResultString(result) + errMsg);
                }

                // 署名に使用する秘密鍵を取得
                uint objCount = 0;
                // Room for two handles; the first one found is used as the signing key.
                uint[] objectHandle = new uint[2];
                objectHandle[0] = 0;
                objectHandle[1] = 0;

                result = this.pkcs11.C_FindObjects(this.session.session, objectHandle, Convert.ToUInt32(objectHandle.Length), ref objCount, this.ckFunctionList.C_FindObjects);
                AppServer.InfoLog("[C_FindObjects]" + PKCS11.ToResultString(result));
                AppServer.InfoLog("秘密鍵件数:" + objCount);
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_FindObjects]失敗" + PKCS11.ToResultString(result) + errMsg);
                }

                result = this.pkcs11.C_FindObjectsFinal(this.session.session, this.ckFunctionList.C_FindObjectsFinal);
                AppServer.InfoLog("[C_FindObjectsFinal]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_FindObjectsFinal]失敗" + PKCS11.ToResultString(result) + errMsg);
                }
                // 検索を終えてから、秘密鍵が見つかったかを判定
                if (objCount == 0)
                {
                    // This check runs after C_FindObjectsFinal, so the search is already closed
                    // when a missing key is reported.
                    throw new Exception("[C_FindObjects]秘密鍵を取得出来ませんでした。");
                }

                // 署名に使用するアルゴリズムを宣言
                CK_MECHANISM mechanism = new CK_MECHANISM();
                // With CKM_RSA_PKCS the token applies PKCS#1 v1.5 padding but no hashing, so
                // SignatureDocument is signed exactly as given. PKCS#11 limits its length to the
                // modulus length minus 11 bytes; with a 2048-bit key that is 245 bytes, and the
                // signature is 256 bytes.
                mechanism.Mechanism = Convert.ToUInt32(CKM.CKM_RSA_PKCS);
                mechanism.Parameter = IntPtr.Zero;
                mechanism.ParameterLen = 0;

                // 署名開始を宣言
                result = this.pkcs11.C_SignInit(this.session.session, ref mechanism, objectHandle[0], this.ckFunctionList.C_SignInit);
                AppServer.InfoLog("[C_SignInit]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_SignInit]失敗" + PKCS11.ToResultString(result) + errMsg);
                }

                // 署名値を作成するための領域を確保しサイズを取得
                uint sigTextLen = 0;
                // With a null output buffer, C_Sign returns only the signature length. PKCS#11
                // keeps the sign operation active after such a call, so the second call with the
                // same data completes it.
                result = this.pkcs11.C_Sign(this.session.session, SignatureDocument, Convert.ToUInt32(SignatureDocument.Length), null, ref sigTextLen, this.ckFunctionList.C_Sign);
                AppServer.InfoLog("[C_Sign(getLen)]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_Sign(getLen)]失敗" + PKCS11.ToResultString(result) + errMsg);
                }

                // 長さが0の場合は、署名に失敗
                if (sigTextLen == 0)
                {
                    // A zero length cannot hold a signature, so the method stops before allocating
                    // a buffer.
                    throw new Exception("[C_Sign(getLen)]署名に失敗しました。");
                }

                // 署名実行
                byte[] signatureText = new byte[sigTextLen];
                // The buffer is sized from the first call. For a 2048-bit key, sigTextLen is 256
                // and the returned array holds the 256-byte signature.
                result = this.pkcs11.C_Sign(this.session.session, SignatureDocument, Convert.ToUInt32(SignatureDocument.Length), signatureText, ref sigTextLen, this.ckFunctionList.C_Sign);
                AppServer.InfoLog("[C_Sign(getValue)]" + PKCS11.ToResultString(result));
                if (result != CKR.CKR_OK)
                {
                    string errMsg = string.Empty;
                    if (result == CKR.CKR_DEVICE_REMOVED || result == CKR.CKR_SESSION_HANDLE_INVALID)
                    {
                        errMsg = "カードリーダにICカードが挿入されていない、または抜かれています。";
                    }
                    throw new Exception("[C_Sign(getValue)]失敗" + PKCS11.ToResultString(result) + errMsg);
                }
                return signatureText;

            }
            catch (Exception ex)
            {
                // The original failure is only logged; the caller receives a fixed message.
                AppServer.ErrorLog(ex.Message, ex.StackTrace);
                throw new Exception("ICカード内の証明書の取得に失敗しました。");
            }
            finally
            {
                // Frees the four template buffers on every exit, whether the signature was
                // returned or an exception was thrown.
                for (int i = 0; i < attrPrivateKeySearch.Length; i++)
                {
                    UnmanagedMemory.Free(ref attrPrivateKeySearch[i].value);
                }
            }
        }

        #endregion

    }
}
