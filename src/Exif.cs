/*
 * Reads EXIF metadata from a GDI+ Bitmap and turns it into display text. MakeBmpInfoText walks the
 * bitmap's property ids and decodes each tag it recognizes with the GetProp helpers: little-endian
 * shorts, eight-byte rationals, ASCII text and the date string. It stores each result under a
 * Japanese label in a SortedList. A two-character prefix on every key sets the display order,
 * because SortedList orders entries by key. Unrecognized tags are skipped. The image size is added
 * last from the bitmap's own dimensions, unless an EXIF size entry already holds that key.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;

namespace ZallaNia
{
    //■Exifヘルパークラス
    public class Exif
    {

        public Exif()
        {
        }

        /// <summary>
        /// Converts the raw bytes from ASCII to UTF-16 and then decodes them. With the default
        /// fallback, any byte outside ASCII comes out as a replacement character. A NUL byte in the
        /// value stays in the returned string.
        /// </summary>
        public static string GetPropAnsi(PropertyItem p)
        {
            byte[] bret = System.Text.Encoding.Convert(System.Text.Encoding.ASCII, System.Text.Encoding.Unicode, p.Value);
            return System.Text.Encoding.Unicode.GetString(bret);
        }

        //■サイボーぐ Exif情報用
        //■日付変換用
        public static string GetPropAnsiDate(PropertyItem p)
        {
            try
            {
                // Indexed in DayOfWeek order, starting with Sunday.
                string[] arrWk = { "日", "月", "火", "水", "木", "金", "土" };
                string str = GetPropAnsi(p);
                // The offsets follow the layout "YYYY:MM:DD hh:mm:ss": year 0-3, month 5-6, day
                // 8-9, hour 11-12, minute 14-15, second 17-18. The separator characters are never
                // read. A shorter string makes Substring throw, and the catch then leads to an
                // empty result.
                int nYear = Convert.ToInt16(str.Substring(0, 4));
                int nMon = Convert.ToInt16(str.Substring(5, 2));
                int nDay = Convert.ToInt16(str.Substring(8, 2));
                int nHour = Convert.ToInt16(str.Substring(11, 2));
                int nMin = Convert.ToInt16(str.Substring(14, 2));
                int nSec = Convert.ToInt16(str.Substring(17, 2));

                //■曜日取得
                DateTime d = new DateTime(nYear, nMon, nDay);
                // Only year, month and day build the DateTime. An impossible date such as month 13
                // throws and ends in the empty result.
                switch (d.DayOfWeek)
                {
                    case DayOfWeek.Sunday: str = arrWk[0]; break;
                    case DayOfWeek.Monday: str = arrWk[1]; break;
                    case DayOfWeek.Tuesday: str = arrWk[2]; break;
                    case DayOfWeek.Wednesday: str = arrWk[3]; break;
                    case DayOfWeek.Thursday: str = arrWk[4]; break;
                    case DayOfWeek.Friday: str = arrWk[5]; break;
                    case DayOfWeek.Saturday: str = arrWk[6]; break;
                }
                // Month and day are not padded, but the time fields are padded to two digits. For
                // example, month 5 stays "5" while 7 minutes becomes "07".
                str = System.String.Format("{0}/{1}/{2} ({3}) {4:D2}:{5:D02}:{6:D02}", nYear, nMon, nDay, str, nHour, nMin, nSec);
                return str;
            }
            catch
            {

            }
            // Reached only when any parse or format step above threw.
            return "";
        }



        public static System.UInt16 GetPropUnsignedShort(PropertyItem p)
        {
            // Little-endian: byte 0 is low and byte 1 is high. For example, bytes 0x90, 0x01 give
            // 0x0190 = 400.
            return (UInt16)((p.Value[1] << 8) | p.Value[0]);
        }

        public static float GetPropUnsignedRational(PropertyItem p)
        {
            // Numerator from bytes 0-3 and denominator from bytes 4-7, both little-endian. For
            // example, 1 and 125 give 0.008. A zero denominator yields infinity or NaN from float
            // division instead of an exception.
            int i = ((p.Value[3] << 24) | (p.Value[2] << 16) | (p.Value[1] << 8) | (p.Value[0])); //■分子
            int j = ((p.Value[7] << 24) | (p.Value[6] << 16) | (p.Value[5] << 8) | (p.Value[4])); //■分母
            return ((float)i / (float)j);
        }


        public static string GetPropUnsignedRationalStr(PropertyItem p) //■小数を整数表現＋分数表現に
        {
            int nNum = ((p.Value[3] << 24) | (p.Value[2] << 16) | (p.Value[1] << 8) | (p.Value[0])); //■分子
            int nDen = ((p.Value[7] << 24) | (p.Value[6] << 16) | (p.Value[5] << 8) | (p.Value[4])); //■分母
            // n starts at the smaller of the two and counts down to the first value that divides
            // both, which is their greatest common divisor. For example, 25/10 starts at 10 and
            // stops at 5.
            int n = nDen;
            if (nNum < nDen) n = nNum;
            for (; n > 0; n--)
            {
                if (0 == (nNum % n) && 0 == (nDen % n)) break;
            }
            // Must come before the n test, because a zero denominator also leaves n at 0, and the
            // integer branch would then divide by zero.
            if (0 == nDen)  //■分母が0(不明)の場合
            {
                return System.String.Format("{0}/{1}", nNum, nDen);  //■分数表記のまま
            }
            // For example, numerator 0 with denominator 10 starts n at 0, skips the loop and
            // returns "0".
            if (0 == n)  //■最大公約数がない場合
            {
                return System.String.Format("{0}", nNum / nDen);  //■整数
            }
            else
            {
                nNum = nNum / n;  //■約分
                nDen = nDen / n;
                float fv = (float)nNum / (float)nDen;
                // The reduced fraction is shown as a decimal unless it is 1/x below one. So 5/2
                // gives "2.5", 3/10 gives "0.3", and 10/1250 reduces to 1/125 and stays "1/125".
                if ((nNum != 1) || (1.0 <= fv))
                {
                    return System.String.Format("{0}", fv); //■小数表記
                }
            }
            return System.String.Format("{0}/{1}", nNum, nDen);  //■分数表記
        }


        //■EXIF情報をMAP化
        public static SortedList MakeBmpInfoText(Bitmap bmp)
        {
            // Keys sort as strings, so for example "02メーカー" comes before "03モデル", and "2a" comes
            // before "2b".
            SortedList list = new SortedList();
            // Used only to decode the Exif version bytes.
            System.Text.Encoding enc = System.Text.Encoding.Unicode;
            string str;

            foreach (int id in bmp.PropertyIdList)
            {
                PropertyItem p;
                // An id whose item cannot be read is skipped, and the loop goes on with the next
                // id.
                try
                {
                    p = bmp.GetPropertyItem(id);
                }
                catch
                {
                    continue;
                }
                switch (p.Id)
                {
                    case 0x010F: //■メーカー
                        list.Add("02メーカー", GetPropAnsi(p));
                        break;
                    case 0x0110: //■モデル
                        list.Add("03モデル", GetPropAnsi(p));
                        break;
                    case 0x0131: //■ソフトウェア
                        list.Add("04ファームウェア", GetPropAnsi(p));
                        break;
                    case 0x829a:
                        list.Add("25露光時間", GetPropUnsignedRationalStr(p) + " 秒"); //■約分表示に変更
                        break;
                    case 0x829d:
                        list.Add("27F値", "F/" + GetPropUnsignedRational(p).ToString());
                        break;
                    case 0x8827:
                        list.Add("24ISO感度", GetPropUnsignedShort(p).ToString());
                        break;
                    case 0x9000:  //■Exifバージョン
                        // Same ASCII-to-UTF-16 decode as GetPropAnsi, done inline.
                        byte[] s = System.Text.Encoding.Convert(
                        System.Text.Encoding.ASCII, System.Text.Encoding.Unicode, p.Value);
                        list.Add("81ExifVersion", enc.GetString(s));
                        break;
                    case 0x9003:
                        list.Add("20撮影日時", GetPropAnsiDate(p));
                        break;
                    case 0x9201:
                        // The shown speed is 2 raised to the stored value. Below 2.5 it is printed
                        // as seconds: 0 gives "1 秒" and 1 gives "0.5 秒". Otherwise it is printed
                        // as a fraction: 7 gives 128, shown as "1/128 秒".
                        float f = GetPropUnsignedRational(p);
                        f = (float)Math.Pow(2.0, f);
                        if (f < 2.5)
                        {
                            list.Add("26シャッター速度", System.String.Format("{0}", 1 / f) + " 秒");
                        }
                        else
                        {
                            list.Add("26シャッター速度", System.String.Format("1/{0:F0}", f) + " 秒");
                        }
                        break;
                    case 0x9202: //■絞り値2
                        f = GetPropUnsignedRational(p);
                        // Square root of 2 raised to the stored value. For example, 5 gives about
                        // 5.66, shown as "5.7". The "#.#" format drops a zero fraction, so 4 gives
                        // "4".
                        f = (float)Math.Sqrt(Math.Pow(2.0, f));
                        list.Add("28絞り", f.ToString("#.#"));
                        break;
                    case 0x9204:
                        f = GetPropUnsignedRational(p);
                        // Positive values get an explicit "+". Zero prints as "0", and negative
                        // values carry their own "-".
                        if (f > 0f)
                        {
                            list.Add("2b露光補正量", "+" + f.ToString());
                        }
                        else
                        {
                            list.Add("2b露光補正量", f.ToString());
                        }
                        break;
                    case 0x9205: //■ F値
                        f = GetPropUnsignedRational(p);
                        list.Add("05解放F値", "F/" + f.ToString("#.#"));
                        break;
                    case 0x920A:
                        list.Add("2a焦点距離", GetPropUnsignedRational(p) + " mm");
                        break;
                    case 0x9206:
                        list.Add("29被写体までの距離", GetPropUnsignedRational(p).ToString() + " m");
                        break;
                    case 0x9207:
                        // Only the first byte of the value is inspected. For a little-endian short
                        // under 256, that byte is the whole value.
                        switch (p.Value[0])
                        {
                            case 0: str = "不明"; break;
                            case 1: str = "平均測光"; break;
                            case 2: str = "中央重点"; break;
                            case 3: str = "スポット"; break;
                            case 4: str = "マルチセグメント"; break;
                            case 5: str = "部分測光"; break;
                            default: str = "その他"; break;
                        }
                        list.Add("2d測光モード", str);
                        break;
                    case 0x9208:
                        switch (p.Value[0])
                        {
                            case 0: str = "不明"; break;
                            case 1: str = "昼光"; break;
                            case 2: str = "蛍光灯"; break;
                            case 3: str = "白熱電球"; break;
                            case 10: str = "フラッシュ"; break;
                            case 17: str = "標準ライトA"; break;
                            case 18: str = "標準ライトB"; break;
                            case 19: str = "標準ライトC"; break;
                            case 20: str = "D55"; break;
                            case 21: str = "D65"; break;
                            case 22: str = "D75"; break;
                            case 255: str = "その他"; break;
                            default: str = "未定義"; break;
                        }
                        list.Add("2e光源", str);
                        break;
                    case 0x9209:
                        switch (p.Value[0])
                        {
                            case 0: str = "非発光"; break;
                            case 1: str = "発光(反射光検出機構なし)"; break;
                            case 5: str = "発光(反射光を検出できなかった)"; break;
                            case 7: str = "発光(反射光を検出した)"; break;
                            default: str = "不明"; break;
                        }
                        list.Add("2fフラッシュ", str);
                        break;
                    case 0x8822:
                        switch (p.Value[0])
                        {
                            case 1: str = "マニュアル"; break;
                            case 2: str = "プログラムAE"; break;
                            case 3: str = "絞り優先"; break;
                            case 4: str = "シャッター速度優先"; break;
                            case 5: str = "低速プログラム"; break;
                            case 6: str = "高速プログラム"; break;
                            case 7: str = "ポートレート"; break;
                            case 8: str = "風景モード"; break;
                            default: str = "不明"; break;
                        }
                        list.Add("2c撮影モード", str);
                        break;
                    case 0xA002: //■サイズ横(キャッシュ)
                        // The width tag is used only when the height tag also exists. The height
                        // is fetched directly by id.
                        if (Array.IndexOf(bmp.PropertyIdList, 0xA003) == -1)
                        {
                            break;  //■サイズ縦がなければ下で画像のサイズを使う
                        }
                        int x = GetPropUnsignedShort(p);
                        int y = GetPropUnsignedShort(bmp.GetPropertyItem(0xA003));
                        // For example, 3000 by 2000 gives "3000 x 2000 (6.00M)".
                        str = String.Format("{0} x {1} ({2:F2}M)", x, y, x * y / 1000000.0);
                        list.Add("22サイズ", str);
                        break;
                }
            }

            // サイボーぐで新規サイズ情報取得（900万画素超えデジカメ対応）
            try
            {
                // If the EXIF size was already recorded, Add throws on the existing key and the
                // empty catch keeps the EXIF entry. Otherwise the bitmap's own size is stored.
                str = String.Format("{0} x {1} ({2:F2}M)", bmp.Width, bmp.Height, bmp.Width * bmp.Height / 1000000.0);
                list.Add("22サイズ", str);
            }
            catch
            {
            }

            return list;
        }

    }
}
