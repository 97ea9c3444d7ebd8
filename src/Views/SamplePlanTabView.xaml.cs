/*
 * Code-behind for the sample plan tab that forwards tree and list selections, mouse presses and
 * drag-and-drop events to SamplePlanTabVM. It looks that view model up in DataContext each time
 * and keeps no state. Every decision about selection, dragging and dropping is therefore made in
 * the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.Views
{
    /// <summary>
    /// サンプルプランタブ
    /// </summary>
    public partial class SamplePlanTabView : UserControl
    {
        #region プロパティ

        /// <summary> サンプルプランタブVM </summary>
        private SamplePlanTabVM ViewModel
        {
            // Null whenever DataContext is not a SamplePlanTabVM, for example while it is still
            // null.
            get { return DataContext as SamplePlanTabVM; }
        }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SamplePlanTabView()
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
            if (e.NewValue != null)
            {
                // A null new value, seen when the selected node goes away, is skipped, so the view
                // model keeps its last tree selection.
                ViewModel.SelectedSamplePlanTreeItem = (SamplePlanTree)e.NewValue;
            }
        }

        /// <summary>
        /// リストの選択をVMに渡す
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model gets the ListBox's SelectedItems collection itself rather than a
            // snapshot.
            ViewModel.SelectedSamplePlanListItem = ((ListBox)sender).SelectedItems;
        }

        /// <summary> ドラッグの準備 </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The drag handlers forward sender and event args unchanged; the view model reads the
            // source element and may set Handled or drag effects.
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
