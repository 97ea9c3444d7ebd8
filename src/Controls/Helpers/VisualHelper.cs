/*
 * Extension helpers that search the WPF visual tree. Two of them walk up from an element to the
 * first node of the requested type, including the element itself. The third walks down
 * breadth-first and yields matching descendants nearest first. Only VisualTreeHelper is used, so
 * nodes outside the visual tree are never found.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Lorvolin.LuminousPlanner.Controls.Helpers
{
    /// <summary>
    /// ビジュアルツリー検索
    /// </summary>
    public static class VisualHelper
    {
        #region メソッド

        /// <summary>
        /// 要素自身または最も近い親要素のうち、指定の型のものを返す（無ければnull）
        /// </summary>
        public static T GetNearestContainer<T>(this UIElement element) where T : DependencyObject
        {
            return FindAncestor<T>(element);
        }

        /// <summary>
        /// 要素自身または最も近い親要素のうち、指定の型のものを返す（無ければnull）
        /// </summary>
        public static T GetNearestContainerFromParent<T>(this FrameworkElement element) where T : DependencyObject
        {
            // Same search as GetNearestContainer; only the accepted parameter type differs.
            return FindAncestor<T>(element);
        }

        /// <summary>
        /// 子孫要素のうち、指定の型のものを近い順に返す
        /// </summary>
        /// <param name="depth">検索する深さ（0以下は制限なし）</param>
        public static IEnumerable<T> GetNearestContainerFromChildren<T>(this DependencyObject element, int depth) where T : DependencyObject
        {
            // Each entry pairs a node with its level below element, where element is level 0.
            Queue<KeyValuePair<DependencyObject, int>> queue = new Queue<KeyValuePair<DependencyObject, int>>();
            if (element != null)
            {
                queue.Enqueue(new KeyValuePair<DependencyObject, int>(element, 0));
            }

            // 幅優先で検索する
            while (queue.Count > 0)
            {
                KeyValuePair<DependencyObject, int> current = queue.Dequeue();
                // A node at level depth or deeper is not expanded. So depth 1 yields only direct
                // children, depth 2 also yields grandchildren, and element itself is never
                // yielded.
                if (depth > 0 && current.Value >= depth)
                {
                    continue;
                }

                int count = VisualTreeHelper.GetChildrenCount(current.Key);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(current.Key, i);
                    // A match is yielded and still enqueued, so matches nested inside matches are
                    // found too. As an iterator, the tree is read lazily while the caller
                    // enumerates.
                    if (child is T)
                    {
                        yield return (T)child;
                    }
                    queue.Enqueue(new KeyValuePair<DependencyObject, int>(child, current.Value + 1));
                }
            }
        }

        /// <summary>
        /// 要素自身から親をたどり、指定の型の要素を返す
        /// </summary>
        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            DependencyObject current = element;
            // Returns null when the root is passed without a match, or at once when element is
            // null.
            while (current != null)
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        #endregion
    }
}
