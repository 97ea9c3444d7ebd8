/*
 * Reads the JSON settings file in the program folder, copies its values into the DpSettings and
 * MainUtilVM singletons and creates the data folder. It then sends log4net output to a file in
 * that folder and opens the main window. The order matters because the log path comes from the
 * data folder the settings supply. Any failure while reading settings happens before this file
 * logging is set up.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels;

namespace Lorvolin.LuminousPlanner.WebDAVUtil
{
    /// <summary>
    /// アプリケーション
    /// </summary>
    public partial class App : Application
    {
        #region クラス定数

        /// <summary> 設定ファイル名（プログラムと同じフォルダ） </summary>
        private const string SETTINGS_FILE = "WebDAVUtil.settings.json";

        /// <summary> ログファイル名（データフォルダ） </summary>
        private const string LOG_FILE = "WebDAVUtil.log";

        #endregion

        #region イベント

        /// <summary>
        /// 起動時の処理
        /// 設定を読み込み、ログを設定して、メイン画面を開く
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // A missing or malformed settings file, or a missing key (GetProperty), throws out of
            // this handler; no defaults are applied.
            using (JsonDocument settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(baseDirectory, SETTINGS_FILE))))
            {
                JsonElement root = settings.RootElement;

                DpSettings.Instance.VACloudAddress = root.GetProperty("VACloudAddress").GetString();
                DpSettings.Instance.MideaAddress = root.GetProperty("MideaAddress").GetString();

                // 相対パスはプログラムのフォルダから
                string dataDirectory = Path.GetFullPath(Path.Combine(baseDirectory, root.GetProperty("DataDirectory").GetString()));
                // Path.Combine keeps an absolute DataDirectory as it is, while a relative value
                // such as ..\Data resolves to a sibling of the program folder. CreateDirectory
                // does nothing if the folder already exists.
                Directory.CreateDirectory(dataDirectory);

                MainUtilVM.Instance.DataDirectory = dataDirectory;
                // GetBoolean throws unless IsInternalUser is a JSON true or false, not a quoted
                // string.
                MainUtilVM.Instance.DpUserInfo = new DpUserInfo(root.GetProperty("Ninsiki").GetString(), root.GetProperty("IsInternalUser").GetBoolean());
            }

            // ログをデータフォルダのファイルに出力する
            FileAppender appender = new FileAppender()
            {
                File = Path.Combine(MainUtilVM.Instance.DataDirectory, LOG_FILE),
                AppendToFile = true,
                Layout = new PatternLayout("%date [%thread] %-5level %message%newline"),
            };
            // ActivateOptions must run after the properties are set, or the appender does not open
            // the file with them.
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), appender);

            Logger.GetLogger().Info("WebDAVUtil 起動");

            new MainWindow().Show();
        }

        #endregion
    }
}
