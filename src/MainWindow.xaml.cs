/*
 * Main window that registers a message-box callback on the MainUtilVM singleton. When the selected
 * tab changes, it calls Selected on the view model bound to that tab's content.
 */
using System.Windows;
using System.Windows.Controls;

using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels;

namespace Lorvolin.LuminousPlanner.WebDAVUtil
{
    /// <summary>
    /// メイン画面
    /// </summary>
    public partial class MainWindow : Window
    {
        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // VMからのメッセージをメッセージボックスで表示する
            MainUtilVM.Instance.MessageBoxHandler = (message, caption) => MessageBox.Show(message, caption ?? "");
        }

        #endregion

        #region イベント

        /// <summary>
        /// タブ切り替え時（起動時の最初のタブ選択を含む）に、選択したタブのVMへ通知する
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // タブ内のリスト等から伝わった選択変更は対象外
            if (e.OriginalSource != sender)
            {
                return;
            }

            TabItem tab = ((TabControl)sender).SelectedItem as TabItem;
            // The view model is the DataContext of the tab's content element. No selection, or
            // content that is not a FrameworkElement, gives null, and then nothing is called.
            object viewModel = (tab != null && tab.Content is FrameworkElement) ? ((FrameworkElement)tab.Content).DataContext : null;

            // Only these three view model types are notified; any other DataContext is ignored.
            if (viewModel is ProposedImageTabVM)
            {
                ((ProposedImageTabVM)viewModel).Selected();
            }
            else if (viewModel is SamplePlanTabVM)
            {
                ((SamplePlanTabVM)viewModel).Selected();
            }
            else if (viewModel is UserProductTabVM)
            {
                ((UserProductTabVM)viewModel).Selected();
            }
        }

        #endregion
    }
}
