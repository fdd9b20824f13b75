/*
 * Builds a URL-encoded query string from the client's random request key and stored request
 * parameters, and returns it in message[0] with status "true".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace QuavoNor
{
	/// <summary>
	/// APIサーバからログイン画面表示用の引数情報を受信する<br></br>
	/// dllパス = /api/get/request_parameter
	/// </summary>
	class GetRequestParameter :APeldavikCommand
	{

		public GetRequestParameter() {}

		/// <summary>
		/// 仕様：<br></br>
		/// ④表示用の情報を返す処理<br></br>
		/// </summary>
		/// <returns>The exec.</returns>
		/// <param name="args">webSocketで受信したCallData.</param>
		public override List<CallData> exec(CallData args) {
			List<CallData> returnResult = new List<CallData>();
			returnResult.Add(args);

			//変数初期化
			ClientData clientData = AppServer.clientData;

			StringBuilder urlParam = new StringBuilder();
			{
				string requestID;

				bool hasRequestID = clientData.requestParameter.TryGetValue("RequestID", out requestID);
				//ポータル認証の場合"mtea:eslogin"を必ず付与する
				if( !hasRequestID ){
					urlParam.Append("mtea:eslogin&");
				}

				//必須パラメータ
				urlParam.Append(HttpUtility.UrlEncode("RandomRequestKey"));
				urlParam.Append("=");
				urlParam.Append(HttpUtility.UrlEncode(clientData.randomRequestKey));
				//任意パラメータ
				foreach (var x in clientData.requestParameter) {
					urlParam.Append("&");
					urlParam.Append(HttpUtility.UrlEncode(x.Key));
					urlParam.Append("=");
					urlParam.Append(HttpUtility.UrlEncode(x.Value));
				}
			}

			//返却値作成
			returnResult[0].message[0] = urlParam.ToString();
			returnResult[0].status = "true";
			return returnResult;
		}

	}
}
