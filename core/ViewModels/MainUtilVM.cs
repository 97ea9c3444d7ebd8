using System;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.ViewModels.Common;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels
{
    /// <summary>
    /// メイン画面VM（プログラム全体の状態）
    /// </summary>
    public class MainUtilVM : ViewModelBase
    {
        /// <summary> インスタンス </summary>
        public static MainUtilVM Instance { get; } = new MainUtilVM();

        /// <summary> ビジー状態の要求数 </summary>
        private int _busyCount;

        /// <summary> サインインしているユーザ </summary>
        public DpUserInfo DpUserInfo { get; set; }

        /// <summary> ローカルの作業フォルダ </summary>
        public string DataDirectory { get; set; }

        /// <summary> 保存中か </summary>
        public bool IsSaving { get; set; }

        /// <summary> 編集中か </summary>
        public bool IsEditing { get; set; }

        /// <summary> メッセージをメイン画面に表示する処理（メッセージ, 表題） </summary>
        public Action<string, string> MessageBoxHandler { get; set; }

        /// <summary> ビジー表示の内容 </summary>
        private DefaultBusyIndicatorVM _busyContentViewModel;
        public DefaultBusyIndicatorVM BusyContentViewModel
        {
            get { return _busyContentViewModel; }
            set
            {
                _busyContentViewModel = value;
                OnPropertyChanged(() => BusyContentViewModel);
            }
        }

        /// <summary> ビジー状態か </summary>
        public bool IsBusy
        {
            get { return _busyCount > 0; }
        }

        /// <summary>
        /// ビジー状態を開始する
        /// </summary>
        public void BeginGlobalBusy()
        {
            _busyCount++;
            OnPropertyChanged(() => IsBusy);
        }

        /// <summary>
        /// ビジー状態を終了する
        /// </summary>
        public void EndGlobalBusy()
        {
            if (_busyCount > 0)
            {
                _busyCount--;
            }
            OnPropertyChanged(() => IsBusy);
        }

        /// <summary>
        /// メッセージをメイン画面に表示する
        /// </summary>
        public void ShowMessageBox(string message, string caption = null)
        {
            Logger.GetLogger().Info(message);
            MessageBoxHandler?.Invoke(message, caption);
        }
    }
}
