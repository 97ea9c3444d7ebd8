/*
 * Code-behind for the proposed-image tab that relays tree and list selections, mouse presses and
 * drag-and-drop events to ProposedImageTabVM. The view model is read from DataContext on every
 * call. The view holds no state of its own, so all selection and drag handling lives in the view
 * model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.Views
{
    /// <summary>
    /// 提案素材タブ
    /// </summary>
    public partial class ProposedImageTabView : UserControl
    {
        #region プロパティ

        /// <summary> 提案素材タブVM </summary>
        private ProposedImageTabVM ViewModel
        {
            // Null whenever DataContext is not a ProposedImageTabVM, for example while it is still
            // null.
            get { return DataContext as ProposedImageTabVM; }
        }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ProposedImageTabView()
        {
            InitializeComponent();
        }

        #endregion

        #region イベント

        /// <summary>
        /// ツリーの選択をVMに渡す（未選択は渡さない）
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // When the selected node disappears the new value is null; skipping it leaves the
            // previous selection in the view model.
            if (e.NewValue != null)
            {
                ViewModel.SelectedProposedTreeItem = (ProposedTree)e.NewValue;
            }
        }

        /// <summary>
        /// リストの選択をVMに渡す
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model receives the ListBox's own SelectedItems collection, not a copy.
            ViewModel.SelectedProposedListItem = ((ListBox)sender).SelectedItems;
        }

        /// <summary> ドラッグの準備 </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each drag handler passes sender and args through unchanged, so the view model can
            // read the source element and set Handled or the drag effects itself.
            ViewModel.OnPreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary> ドラッグの開始 </summary>
        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            ViewModel.OnPreviewMouseMove(sender, e);
        }

        /// <summary> ドラッグの続行・終了 </summary>
        private void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            ViewModel.OnQueryContinueDrag(sender, e);
        }

        /// <summary> ドラッグ中の判定 </summary>
        private void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            ViewModel.OnPreviewDragOver(sender, e);
        }

        /// <summary> ドロップ </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            ViewModel.OnDrop(sender, e);
        }

        #endregion
    }
}
