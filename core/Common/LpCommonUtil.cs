/*
 * Small platform and string helpers with no shared state.
 */
using System;
using System.Linq;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// 共通ユーティリティ
    /// </summary>
    public static class LpCommonUtil
    {
        /// <summary>
        /// OSがWindows10以降か
        /// </summary>
        public static bool IsWindows10orLater()
        {
            // Also false on non-Windows platforms.
            return OperatingSystem.IsWindowsVersionAtLeast(10);
        }

        /// <summary>
        /// 半角英数記号を全角に変換する
        /// </summary>
        public static string NarrowToWide(string text)
        {
            // A space becomes U+3000, and each character from '!' to '~' shifts by 0xFEE0 into the
            // fullwidth forms, so 'A' (0x41) becomes 0xFF21; every other character passes through
            // unchanged.
            return new string(text.Select(c => c == ' ' ? '\u3000' : (c > ' ' && c <= '~') ? (char)(c + 0xFEE0) : c).ToArray());
        }
    }
}
