using System.Windows.Forms;
using PeldeNo;

namespace ZallaNia
{
    /// <summary>
    /// ズーム モードの設定値を定義します。
    /// </summary>
    public enum ZoomModeOption
    {
        /// <summary>
        /// ズームしない
        /// </summary>
        None,
        /// <summary>
        /// クライアント上下左右に合わせて拡大
        /// </summary>
        LargerFit,
        /// <summary>
        /// クライアント上下左右に合わせる
        /// </summary>
        Fit,
        /// <summary>
        /// クライアント右側に合わせる
        /// </summary>
        RightFit,
        /// <summary>
        /// クライアント左側に合わせる
        /// </summary>
        LeftFit,
    }

    /// <summary>
    /// 情報の表示の設定値を定義します。
    /// </summary>
    public enum InfoVisibleOption
    {
        /// <summary>
        /// 常に表示
        /// </summary>
        On,
        /// <summary>
        /// 必要なら表示(自動)
        /// </summary>
        Auto,
    }

    /// <summary>
    /// 画像リサイズ時の補間フィルタの設定値を定義します。
    /// </summary>
    public enum ResizeQuorityOption
    {
        /// <summary>
        /// 最近傍補間フィルタ
        /// </summary>
        Low = (int)System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor,
        /// <summary>
        /// 低品質補間フィルタ
        /// </summary>
        Middle = (int)System.Drawing.Drawing2D.InterpolationMode.Low,
        /// <summary>
        /// 高品位双三次補間フィルタ
        /// </summary>
        High = (int)System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic,
    }
}
