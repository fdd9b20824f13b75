/*
 * Formats decimal values with a small pattern language and returns the text in place of each
 * input. exec parses each entry's val, passes it with the entry's exp pattern to Format, and
 * stores the result back in val, or an empty string if formatting throws. Format reads the pattern
 * flags and an optional run of #0,. characters. It then builds the integer part either in
 * four-digit kanji unit groups or through FormatNumberPart, and both paths finish the fraction
 * through FormatDecimalPart. Afterwards it appends 円 and trims leading zeros when the pattern asks
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuavoNor {
    /// <summary>
    /// 数字を指定のフォーマットに変換する。
    /// </summary>
    class FormatNumber : APeldavikCommand {
        /// <summary>
        /// Unit suffixes for successive four-digit groups, indexed from the rightmost group: index
        /// 0 has no suffix, index 1 is 万, index 2 is 億, and so on.
        /// </summary>
        private static readonly string[] KanjiShiftUnitArray = {
            "", "万", "億", "兆", "京", "垓", "秭", "穰", "溝", "澗", "正",
            "載", "極", "恒河沙", "阿僧祇", "那由他", "不可思議"
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FormatNumber() {
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="args">[I] コマンド引数</param>
        /// <returns>[O] コマンド応答</returns>
        public override List<CallData> exec(CallData args) {
            var ret = new List<CallData>();
            ret.Add(args);

            foreach (var item in args.list) {
                AppServer.InfoLog("key:[" + item.key + "]");
                AppServer.InfoLog("val:[" + item.val + "]");
                AppServer.InfoLog("exp:[" + item.exp + "]");

                decimal value;
                if (item.val.Length > 0) {
                    try {
                        // A parse failure is logged and the entry is formatted as 0 instead of
                        // being rejected.
                        value = decimal.Parse(item.val.Trim());
                    }
                    catch (Exception ex) {
                        AppServer.InfoLog("Decimal変換失敗:[" + ex.Message + "]");
                        value = 0;
                    }
                }
                else {
                    value = 0;
                }

                try {
                    item.val = FormatNumber.Format(item.exp, value);
                }
                catch (Exception) {
                    // 何かエラーがあれば空に設定
                    item.val = string.Empty;
                }

            }

            // Status is "true" even when single entries failed; a failure shows only as an empty
            // val.
            ret[0].status = "true";

            return ret;
        }

        /// <summary>
        /// Pattern order is fixed: '^' first, then the digit run, then 'u', then 'U'. For example
        /// "^#,##0U" and "0000uU" are accepted, while "U#" and "#^" throw ArgumentException, as
        /// does any other character.
        /// </summary>
        public static string Format(string fmt, decimal value) {
            string decFmt = null;

            bool isKanjiShift = false;
            bool isYen = false;
            bool doTrimZero = false;

            // 考察開始位置を進めつつ書式を考察
            for (int i = 0, n = fmt.Length; i < n; i++) {
                char c = fmt[i];

                switch (c) {
                    case '^': // 変換後の値の左端から連続している'0'を削除する処理を行うかどうかを表すフラグをONにする。
                        if (isYen || isKanjiShift || decFmt != null) {
                            throw new ArgumentException("Malformed pattern.");
                        }
                        doTrimZero = true;
                        break;
                    case 'u': // 値を漢数字の単位に分離してから変換するかどうかを表すフラグをONにする。
                        if (isYen) {
                            throw new ArgumentException("Malformed pattern.");
                        }
                        isKanjiShift = true;
                        break;
                    case 'U': // 変換後の値の右端に"円"を付加するかどうかを表すフラグをONにする。
                        isYen = true;
                        break;
                    case '#':
                    case '0':
                    case ',':
                    case '.':
                        if (isKanjiShift || isYen) {
                            throw new ArgumentException("Malformed pattern.");
                        }

                        StringBuilder decfmtsb = new StringBuilder(fmt.Length);
                        // The whole run of #0,. characters is taken at once, e.g. "#,##0.00" from
                        // "^#,##0.00U".
                        for (; i < n && "#0,.".IndexOf(fmt[i]) >= 0; i++) {
                            decfmtsb.Append(fmt[i]);
                        }
                        i--;    // 上の for ループで読み進んだ分を戻す
                        decFmt = decfmtsb.ToString();
                        break;
                    default:
                        throw new ArgumentException("Malformed pattern.");
                }
            }

            StringBuilder buf = new StringBuilder();
            bool doTrim = false;
            // With 'u', the integer digits are cut into four-digit groups from the right, and each
            // group that is kept is followed by its unit from KanjiShiftUnitArray.
            if (isKanjiShift) { // 漢字シフト単位に変換して書式を使用するかどうか
                string fmtIntPart = null;
                string fmtDecPart = null;
                int posDot;

                if (decFmt != null) {
                    posDot = decFmt.IndexOf('.');
                    fmtIntPart = posDot < 0 ? decFmt : decFmt.Substring(0, posDot);
                    fmtDecPart = posDot >= 0 ? decFmt.Substring(posDot + 1) : null;
                }

                /*
                 * value は x.y で一つの浮動少数表記
                 *  x は整数部 t は小数部 という
                 */
                bool doNullReturn = fmtIntPart == null || fmtIntPart.IndexOf('0') < 0;
                doTrim = !doNullReturn;
                string valueString = value.ToString();
                posDot = valueString.IndexOf('.');
                string tString = posDot < 0 ? valueString : valueString.Substring(0, posDot);
                // 符号は桁に数えず、先頭に付ける
                if (tString.StartsWith("-")) {
                    buf.Append('-');
                    tString = tString.Substring(1);
                }
                int xLen = tString.Length;
                int shiftUnitLen = KanjiShiftUnitArray.Count();

                /*
                 * processStart から processEnd を使って 4桁の文字列を取り出しながら
                 * shiftUnitIndex で漢字シフト単位を判定し それぞれを文字列に結合する
                 * 漢字に変換したら流れ的にこの文字列を返すのがスジだと思われるが まだ処理が残っているので それは後回し
                 */
                int processStart = 0;
                // The first group holds the xLen % 4 leading digits and may be empty. Worked:
                // 123456789 has xLen 9, so the groups are "1" at index 2, "2345" at index 1 and
                // "6789" at index 0, giving "1億2345万6789".
                int processEnd = xLen % 4;
                for (int shiftUnitIndex = xLen / 4;
                        shiftUnitIndex >= 0 && processStart < xLen;
                        processStart = processEnd, processEnd += 4, shiftUnitIndex--) {
                    if (processStart != processEnd) { // どっちも4の剰余なので 0と 3 の関係はあるかもしれないが 1と 4 は無いはず
                        // Substring takes a length: Math.Min(processEnd, 4) is the length of the
                        // short first group, and 4 for every later group.
                        string partX = tString.Substring(processStart, Math.Min(processEnd, 4));
                        int xval = int.Parse(partX);

                        if (!doNullReturn || xval != 0) { // どちらでもなければ変換開始
                            if (fmtIntPart != null) {
                                partX = xval.ToString(fmtIntPart);
                                // A format such as "#" renders 0 as an empty string, and such a
                                // group is skipped together with its unit.
                                if (partX.Length <= 0) {
                                    continue;
                                }
                            }
                            else {
                                partX = xval.ToString();
                            }

                            buf.Append(partX);

                            if (shiftUnitIndex < KanjiShiftUnitArray.Count()) {
                                buf.Append(KanjiShiftUnitArray[shiftUnitIndex]);
                            }
                        }
                    }
                }

                // bufには今までの変換結果 小数部に対して書式設定を行い 諸々の処理を行う
                if (fmtDecPart != null || posDot >= 0) {
                    FormatDecimalPart(buf, fmtDecPart, posDot >= 0 ? valueString.Substring(posDot + 1) : "");
                }
            }
            else if (decFmt != null) {
                bool doNullReturn = decFmt.IndexOf('0') < 0;
                doTrim = !doNullReturn;

                // A pattern with no '0' prints nothing for zero and returns before 円 and trimming
                // are applied, e.g. "#,###U" on 0 gives "".
                if (doNullReturn && value.CompareTo(0.0m) == 0) {
                    return "";
                }

                buf.Append(FormatNumber.FormatNumberPart(decFmt, value));
            }
            else {
                buf.Append(value.ToString());
            }

            if (isYen) {
                buf.Append("円");
            }

            // Leading '0' and ',' characters are skipped. A leading '-' stops the scan at once, so
            // negative results are not trimmed.
            if (doTrimZero) { // 先頭の'0'を削除して文字列を返す処理を行う
                int numberOfHead = buf.Length;

                char c = '0';
                for (int i = 0; i < numberOfHead; i++) {
                    c = buf[i];
                    if (c != '0' && c != ',') {
                        numberOfHead = i;
                        break;
                    }
                }

                if (numberOfHead > 0) {
                    // One zero is kept when the pattern demanded zeros (doTrim) and either the
                    // first remaining character is not 1-9 or only zeros were found. Worked:
                    // "^0000.0" on 0.5 builds "0000.5", the scan stops at '.', and one zero is
                    // kept for "0.5". By contrast, "^0,000" on 1 builds "0,001" and trims to "1".
                    return buf.ToString().Substring(doTrim && (c < '1' || '9' < c || numberOfHead == buf.Length) ? numberOfHead - 1 : numberOfHead);
                }
            }

            return buf.ToString();
        }

        /*
         * 任意の整数値を任意のフォーマットに変換する。
         * param1: 数値フォーマット
         *     0 出力する数字の桁数分の「0」を整数部に埋め込む。
         *     # 使用可能な桁のみ、埋め込んだ「0」を省略する。
         *     . 小数点文字。
         *     , グループ化するための文字。
         * param2: 数値
         * return: 変換後の値
         */
        static string FormatNumberPart(string fmt, decimal value) {
            // The integer part is built by padding zeros to the format's '0' count and inserting
            // group commas, and the fraction is then handed to FormatDecimalPart.
            StringBuilder buf = new StringBuilder();

            // 値を文字列表現にする。
            String wValue = Convert.ToString(value);

            // 値から符号を除き、整数部と小数部に分ける
            int prefixLen = 0;
            // The sign goes to the output first and is left out of the digits, e.g. "-1234.5"
            // splits into "1234" and "5".
            if (wValue.Length > 0) {
                char sign = wValue[0];
                if (sign == '+' || sign == '-') {
                    prefixLen = 1;
                    buf.Append(wValue[0]); // 値が負の場合は、符号を先頭に付ける。
                }
            }

            int posDot = wValue.IndexOf('.');
            string valIntPart;
            string valDecPart;
            if (prefixLen == 0) {
                // Substring takes start and length. For an unsigned value the start is 0, so
                // posDot is exactly the integer length; the signed branch subtracts the sign
                // instead.
                valIntPart = posDot >= 0 ? wValue.Substring(prefixLen, posDot) : wValue;
                valDecPart = posDot >= 0 ? wValue.Substring(posDot + 1) : "";
            }
            else {
                valIntPart = posDot >= 0 ? wValue.Substring(prefixLen, posDot - 1) : wValue.Substring(prefixLen);
                valDecPart = posDot >= 0 ? wValue.Substring(posDot + 1) : "";
            }

            posDot = fmt.IndexOf('.');
            var fmtIntPart = posDot >= 0 ? fmt.Substring(0, posDot) : fmt;
            var fmtDecPart = posDot >= 0 ? fmt.Substring(posDot + 1) : "";

            // 値が0のとき整数部の出力を省略するかどうか
            bool isSuppress = false;

            // フォーマットに含まれる連続する0の個数
            int numberOfZero = 0;
            // posSeparate becomes the number of format characters after the last ',', i.e. the
            // group size, e.g. 3 for "#,##0"; -1 means no grouping.
            int posSeparate = -1;

            for (int i = 0, n = fmtIntPart.Length; i < n; i++) {
                char c = fmtIntPart[i];
                switch (c) {
                    case '#' :
                        // Every '#' must come before every '0'. A format with only '#' leaves
                        // isSuppress set, and any '0' clears it.
                        if (numberOfZero > 0) {
                            throw new ArgumentException("'#' after '0' found.");
                        }
                        isSuppress = true;
                        break;
                    case ',' :
                        posSeparate = n - i - 1;
                        break;
                    case '0' :
                        numberOfZero++;
                        isSuppress = false;
                        break;
                    default :
                        throw new ArgumentException("invalid character found.");
                }
            }

            // フォーマットに応じて0を埋める
            if (valIntPart.Length < numberOfZero) {
                for (int i = 0, loop = numberOfZero - valIntPart.Length, div = posSeparate > 0 ? numberOfZero % posSeparate : numberOfZero; i < loop; i++, div--) {
                    if (div == 0) {
                        if (i > 0) {
                            buf.Append(',');
                        }
                        div = posSeparate;
                    }
                    buf.Append('0');
                }
            }

            // フォーマットに"#"が含まれているなどにより0を出力しない場合は省略できる。それ以外は値を出力
            if (!isSuppress || valIntPart.Length != 1 || valIntPart[0] != '0') {
                // div starts at the digit count modulo the group size, and a comma is written each
                // time it reaches 0, e.g. 1234567 with group size 3 gives "1,234,567".
                for (int i = 0, loop = valIntPart.Length, div = posSeparate > 0 ? valIntPart.Length % posSeparate : valIntPart.Length; i < loop; i++, div--) {
                    // Worked: "0,000" on 123 pads one "0". div then starts at 3 % 3 = 0, so a
                    // comma goes before the first digit, giving "0,123".
                    if (div == 0) {
                        // The padding zeros written above also need the separator after them.
                        if (i > 0 || valIntPart.Length < numberOfZero) {
                            buf.Append(',');
                        }
                        div = posSeparate;
                    }
                    buf.Append(valIntPart[i]);
                }
            }

            FormatDecimalPart(buf, fmtDecPart, valDecPart);

            return buf.ToString();
        }

        /*
         * 小数部を変換する
         */
        static void FormatDecimalPart(StringBuilder buf, string decPartFmt, string decPart) {
            // A null format comes only from the kanji path and copies the fraction digits
            // unchanged; an empty format string is handled below.
            if (decPartFmt == null) {
                if (decPart.Length > 0) {
                    buf.Append('.');
                    buf.Append(decPart);
                }
                return;
            }

            bool isSuppress = false;
            int min = 0;
            int max = 0;
            // min counts the leading '0's, which are always printed, and max counts all
            // characters, the most that are printed; a '0' after '#' throws. isSuppress ends true
            // only when the format is all '#'.
            for (int i = 0, n = decPartFmt.Length; i < n; i++) {
                char c = decPartFmt[i];
                switch (c) {
                    case '#' :
                        max++;
                        isSuppress = min == 0;
                        break;
                    case '0' :
                        if (min != max) {
                            throw new ArgumentException("'0' found after '#'.");
                        }
                        isSuppress = false;
                        min++;
                        max++;
                        break;
                    default :
                        throw new ArgumentException("invalid character found.");
                }
            }
            // An empty fraction format, as when the pattern has no '.', allows every digit, e.g.
            // "#,##0" on 1.25 gives "1.25".
            if (max == 0) {
                max = decPart.Length;
            }

            // 最大有効桁数以下の、小数の一番末尾の'0'を削除する処理
            int length = decPart.Length;
            // length ends just past the last non-zero digit, so "500" gives 1 and "000" gives 0.
            while (length > 0) {
                char c = decPart[--length];
                if ('0' != c) {
                    ++length;
                    break;
                }
            }

            // An all-'#' format with no significant digits prints no decimal point, e.g. "0.##" on
            // 2.00 gives "2".
            if (isSuppress && length == 0) {
                return;
            }

            // Digits beyond max are cut off without rounding, and missing ones up to min are
            // padded: "0.00" gives "1.25" on 1.257 and "1.50" on 1.5. Nothing is written when no
            // digit is left and min is 0.
            if (length < min || 0 < Math.Min(length, max)) {
                buf.Append('.');
                for (int i = 0, loop = Math.Min(length, max); i < loop; i++) {
                    buf.Append(decPart[i]);
                }
                if (length < min) {
                    for (int i = 0, loop = min - length; i < loop; i++) {
                        buf.Append('0');
                    }
                }
            }
        }


    }    // class FormatNumber()
}
