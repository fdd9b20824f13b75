/*
 * Maps the command names sent by the script side to command classes and creates those classes by
 * reflection. The constructor copies each table row into list. getComInstance turns a command name
 * into a class name through getClassName, then instantiates QuavoNor.<class name>. Each class
 * named in the table must therefore derive from APeldavikCommand and have a public parameterless
 * constructor.
 */
namespace QuavoNor {
    using System;
    using System.Collections.Generic;

    internal class ComDefData {
        public string className {
            get;
            set;
        }
        public string commandName {
            get;
            set;
        }
    }

    //
    // 対応コマンドを定義
    //
    internal class ComConfig {
        public List<ComDefData> list;
        /// <summary>
        /// Each row gives the class name first and the command name it answers to second; for
        /// example, the command "sign" creates a DocSign.
        /// </summary>
        private String[,] _tbl = new String[,] {
            { "FileExist", "isFileExist" },
            { "FileCheck", "fileExists" },
            { "AddMessage", "add_message_to_app" },
            { "PresentSignAndEncrypt", "getPresentEncryptedXML" },
            { "FileAdd", "addFile" },
            { "FileCount", "check_file_file_count" },
            { "FileCapacity", "size" },
            { "FileNameCharSet","fileNameEncoding" },
            { "GetEncryptKey","getEncryptedKey" },
            { "CheckEncryptKey","checkEncryptedKey" },
            { "PinDialog","showPinDialog" },
            { "PinDialogClose","closePinDialog" },
            { "FileClear","clear" },
            { "BidSignAndEncrypt","getBidEncryptedXML" },
            { "BidInfoAdd","addBid" },
            { "GetHashValue","getHashValue" },
            { "RequestParameterClear","clearRequestParameter" },
            { "SetPropety","setProperty" },
            { "GetPropety","getProperty" },
            { "PriceSignAndEncrypt" , "getPriceEncryptedXML" },
            { "PinNoClear" , "clearPinNo" },
            { "RemovePropety" , "removeProperty" },
            { "SetRequestParameter" , "setRequestParameter" },
            { "SetTime" , "setTime" },
            { "SetRandom" , "setRandom" },
            { "DocSign" , "sign" },
            { "IsESignAvailable" , "isESignAvailable" },
            { "DiscardNewSigner" , "discardNewSigner" },
            { "CreateAndSetNewSigner" , "createAndSetNewSigner" },
            { "SetOldSigner" , "setOldSigner" },
            { "DiscardOldAndSetNewSigner" , "discardOldAndSetNewSigner" },
            { "PinNoCheck" , "hasPinNo" },
            { "RandomSign" , "randomSign" },
            { "GetRandomRequestKey" , "getRandomRequestKey" },
            { "GetVerifyResult" , "verifyGetMessage" },
            { "VerifyCertificate" , "verify" },
            { "IsInCertificateValidity" , "isInCertificateValidity" },
            { "FormatNumber" , "formatNumber" },
            { "InitICCard" , "initICCard" },
            { "GetRequestParameter" , "getRequestParameter" },
            { "" , "" },
        };

        public ComConfig() {
            this.list = new List<ComDefData>();
            // GetLength(0) is the row count, so every row becomes an entry, including the empty
            // one at the end.
            for (int i = 0; i < this._tbl.GetLength(0); i++) {
                this.list.Add(new ComDefData() { className = this._tbl[i, 0], commandName = this._tbl[i, 1] });
            }
        }

        /// <summary>
        /// JSクラスのインスタンスを作成して返す。
        /// </summary>
        /// <param name="comName">クラス名</param>
        /// <returns>インスタンス</returns>
        public APeldavikCommand getComInstance(string comName) {
            APeldavikCommand result = null;
            string className = this.getClassName(comName);
            // The empty last entry matches an empty command name; that is an unknown command too.
            if (!string.IsNullOrEmpty(className)) {
                // Type.GetType looks the full name up without an assembly name, so the table entry
                // must match the class name exactly, including case.
                result = (APeldavikCommand)Activator.CreateInstance(Type.GetType("QuavoNor." + className));
            }
            return result;
        }

        /// <summary>
        /// JSクラスのインスタンス名を返す。
        /// </summary>
        /// <param name="comName">クラス名</param>
        /// <returns>インスタンス名</returns>
        public string getClassName(string comName) {
            string className = null;
            // The scan visits every entry without stopping, so if a command name appeared twice
            // the later row would win. Matching is exact and case-sensitive, and an unknown or
            // null name leaves className null.
            this.list.ForEach(com => {
                if (com.commandName == comName) {
                    className = com.className;
                }
            });
            return className;
        }
    }
}
