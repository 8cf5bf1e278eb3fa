/*
 * Plain data holders with public fields. BitmapCache keeps a loaded bitmap with its file path,
 * quarter-turn rotation and a size. Options carries viewer settings with their defaults.
 */
using System;
using System.Drawing;
using PeldeNo;

namespace ZallaNia
{
    /// <summary>
    /// ビットマップキャッシュ
    /// </summary>
    public class BitmapCache
    {
        public Bitmap Bmp = null;
        public String FilePath = null;
        public int Rotated = 0; //■0:0度 1:90度 2:180度 3:270度
        public Size Size;
    } 

    //■オプション格納用クラス
    public class Options //■サイボーぐで新規に追加したオプション。
    {
        public ZoomModeOption ZoomMode = ZoomModeOption.Fit;
        public bool FullScreen = false;
        public ResizeQuorityOption ResizeQuority = ResizeQuorityOption.Middle;
        public InfoVisibleOption InfoVisible = InfoVisibleOption.Auto;
        public string InfoFontName = "ＭＳ Ｐゴシック"; //■情報部分のフォント
        public float  InfoFontSize = 10;       //■情報部分のフォント
        public FontStyle  InfoFontStyle = FontStyle.Bold;    //■情報部分のフォント
        /// <summary>
        /// Colors are kept as packed ARGB integers from ToArgb, so Color.FromArgb turns them back
        /// into Color values.
        /// </summary>
        public int InfoFontColor = Color.White.ToArgb(); //■フォントの色
        public int InfoFontBackColor = Color.Black.ToArgb(); //■フォントの背景色
    }
}
