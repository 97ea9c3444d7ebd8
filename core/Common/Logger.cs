/*
 * Supplies the program's log4net logger, which ShowMessageBox uses to record each message it
 * shows.
 */
using log4net;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// ログ出力
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// プログラムのロガーを返す
        /// </summary>
        public static ILog GetLogger()
        {
            // Keyed by typeof(Logger), so every caller gets the same named logger.
            return LogManager.GetLogger(typeof(Logger));
        }
    }
}
