/*
 * Defines a combinable set of hotkey modifier-key bits and a numbered list of warning-sound kinds.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldeNo
{
    /// <summary>
    /// 仮想キー ビット値を定義します。
    /// </summary>
    [Flags, ComVisible(false)]
    public enum HotKeyModifers
    {
        /// <summary>
        /// Each value is a distinct power of two, so Control | Shift combines to 6.
        /// </summary>
        Alt = 1,
        Control = 2,
        Shift = 4,
        Windows = 8
    }

    /// <summary>
    /// 警告音の種類を定義します。
    /// </summary>
    [ComVisible(false)]
    public enum MessageBeepType
    {
        Beep = 0,
        IconAsterisk = 1,
        IconExclamation = 2,
        IconHand = 3,
        IconQuestion = 4,
        Ok = 5,
    }
}
