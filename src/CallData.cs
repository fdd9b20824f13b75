/*
 * Carries one command call between the script side and the command classes: command names the
 * call, message and list carry arguments and results, and status reports the outcome as the text
 * constants below.
 */
namespace QuavoNor {
    /// <summary>
    /// EbNetBidMasterService.jsから渡されるパラメータの形式を定義
    /// ※各変数の説明はドキュメントに記載
    /// </summary>
    public class CallData {
        public const string STATUS_TRUE = "true";
        public const string STATUS_FALSE = "false";

        public string command {
            get;
            set;
        }

        public string[] message {
            get;
            set;
        }

        public CallDataList[] list {
            get;
            set;
        }

        public string status {
            get;
            set;
        }

        public string time {
            get;
            set;
        }
    }
}
