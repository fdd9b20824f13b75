/*
 * Checks each key in args.list for characters that survive a round trip through code page 932
 * (Shift_JIS). It writes "true" or "false" into that entry's val and sets the response status to
 * "true" only when every key passed. Characters missing from the code page are replaced during
 * encoding, so the decoded text no longer equals the input. An exception while encoding counts as
 * a failure too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace QuavoNor {
    /// <summary>
    /// ファイル名に使用できるかの文字列判定を行う。
    /// </summary>
    class FileNameCharSet : APeldavikCommand {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FileNameCharSet() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>();
            ret.Add(args);

            int failureCount = 0;
            // Results are built as new entries carrying only key and val, and they then replace
            // args.list as a whole.
            var callDNameLists = new List<CallDataList>();
            foreach (var item in args.list) {
                var callDName = new CallDataList();
                callDName.key = item.key;
                try {
                    //文字列内にShift_JISに存在しない文字が含まれている場合は、置き換え文字で置き換えて文字列を作る
                    byte[] sjisBytes = Encoding.GetEncoding(932).GetBytes(callDName.key);
                    String sjisWord = Encoding.GetEncoding(932).GetString(sjisBytes);
                    if (callDName.key.Equals(sjisWord)) {
                        callDName.val = "true";
                    } else {
                        callDName.val = "false";
                        // Any single failure makes the whole response "false".
                        failureCount += 1;
                    }
                } catch (Exception ex) {
                    AppServer.ErrorLog(ex.Message, ex.StackTrace);
                    callDName.val = "false";
                    failureCount += 1;
                }

                callDNameLists.Add(callDName);
            }

            ret[0].list = callDNameLists.ToArray();

            // An empty list has no failures and therefore yields status "true".
            if (failureCount == 0) {
                ret[0].status = "true";
            } else {
                ret[0].status = "false";
            }
            return ret;
        }


    }
}
