/*
 * Adds bid entries sent as a flat string array to the shared AppServer.clientData. The array holds
 * groups of four: goods number, goods name, bid price and bid count. Each group is added to the
 * four parallel lists, and its number, price and count are appended to the bidHashOrigin text. The
 * request object itself is returned as the response, with status "true" or "false". On error, an
 * error CallData is inserted in front of it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuavoNor
{
    class BidInfoAdd : APeldavikCommand
    {
        /// <summary>
        /// Prefix for error codes, so the checks below report "102001" and "102002".
        /// </summary>
        readonly string programID   = "102";
        /// <summary>
        /// エラーメッセージ
        /// </summary>
        readonly string errmsg      = "入札情報の追加に失敗しました。";

        public BidInfoAdd() { }

        public override List<CallData> exec(CallData args)
        {
            List<CallData> resDatas = new List<CallData>();
            resDatas.Add(args);

            string[] bidDatas = args.message;

            if (bidDatas.Length < 1)
            {
                string errCode = "001";
                string msg = "入札情報が設定されていません。";
                string code = programID + errCode;
                AppServer.DebugLog(msg);

                resDatas[0].status = "false";
                // Inserted at index 0 because AppServer sends only the first element back. Before
                // the insert, resDatas[0] is still the request, so its command is reused.
                resDatas.Insert(0, AppServer.createErrorResponse(resDatas[0].command, errmsg, code, msg));
                return resDatas;
            }

            // Example: 8 strings make two bids. 6 strings fail here, and the first message entry
            // is blanked.
            if( bidDatas.Length % 4 != 0)
            {
                string errCode = "002";
                string msg = "入札情報が、「物品番号・物品名称・入札金額・入札数量」のセットで設定されていません。";
                string code = programID + errCode;
                AppServer.DebugLog(msg);

                resDatas[0].message[0] = string.Empty;
                resDatas[0].status = "false";
                resDatas.Insert(0, AppServer.createErrorResponse(resDatas[0].command, errmsg, code, msg));
                return resDatas;
            }

            for( int i = 0 ; i < bidDatas.Length ; i += 4 )
            {
                string goodsNo      = bidDatas[i];
                string goodsName    = bidDatas[i + 1];
                string bidPrice     = bidDatas[i + 2];
                string bidCount     = bidDatas[i + 3];

                // The four lists grow together, so the same index refers to the same bid in each.
                AppServer.clientData.goodsNoList.Add(goodsNo);
                AppServer.clientData.goodsNameList.Add(goodsName);
                AppServer.clientData.bidPriceList.Add(bidPrice);
                AppServer.clientData.bidCountList.Add(bidCount);

                AddBidHashOrigin(goodsNo, bidPrice, bidCount);
            }

            resDatas[0].status = "true";

            return resDatas;
        }

        /// <summary>
        /// Appends one line per bid, such as "A1,500,2\n". An empty count leaves out both the count
        /// and its comma, giving "A1,500\n".
        /// </summary>
        private void AddBidHashOrigin( string goodsNo , string bidPrice , string bidCount ){
            StringBuilder sb = new StringBuilder();
            sb.Append(AppServer.clientData.bidHashOrigin);
            sb.Append(goodsNo);
            sb.Append(',');
            sb.Append(bidPrice);
            if (bidCount != string.Empty)
            {
                sb.Append(',');
                sb.Append(bidCount);
            }
            sb.Append("\n");
            AppServer.clientData.bidHashOrigin = sb.ToString();
        }
    }
}
