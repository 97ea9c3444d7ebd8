/*
 * A borderless, semi-transparent, topmost window that shows a live VisualBrush copy of a dragged
 * element beside the mouse cursor. The constructor sets up the look once.
 * UpdateWindowLocationToMousePosition can be called repeatedly to follow the cursor, and Destroy
 * closes the window. The cursor position comes from Win32 GetCursorPos, which reads the screen
 * position whichever window has the mouse.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorvolin.LuminousPlanner.Controls
{
    /// <summary>
    /// ドラッグ中の項目をマウスカーソルの位置に表示するウィンドウ
    /// </summary>
    public class DragPreviewWindow : Window
    {
        #region クラス定数

        /// <summary> カーソルとウィンドウの間隔（カーソル下のドロップ先を隠さないため） </summary>
        private const double CURSOR_MARGIN = 12;

        #endregion

        #region Win32

        /// <summary>
        /// 画面座標
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// マウスカーソルの画面座標を取得する
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="visual">ドラッグ中の項目</param>
        public DragPreviewWindow(Visual visual)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Opacity = 0.7;
            Topmost = true;
            ShowInTaskbar = false;
            // ShowActivated false leaves keyboard focus in the window that started the drag when
            // this one is shown.
            ShowActivated = false;
            IsHitTestVisible = false;
            SizeToContent = SizeToContent.WidthAndHeight;

            // 項目の見た目を同じ大きさで表示する
            Rectangle preview = new Rectangle() { Fill = new VisualBrush(visual) };
            UIElement element = visual as UIElement;
            // A Visual that is not a UIElement has no RenderSize, so the rectangle then gets no
            // explicit size.
            if (element != null)
            {
                preview.Width = element.RenderSize.Width;
                preview.Height = element.RenderSize.Height;
            }
            Content = preview;
        }

        #endregion

        #region メソッド

        /// <summary>
        /// ウィンドウをマウスカーソルの位置に移動する
        /// </summary>
        /// <param name="offset">カーソルからのずれ</param>
        public void UpdateWindowLocationToMousePosition(double offset = 0)
        {
            POINT cursor;
            // If the call fails, the window stays where it was.
            if (!GetCursorPos(out cursor))
            {
                return;
            }

            // デバイス座標をDPIに合わせて変換する
            Point position = new Point(cursor.X, cursor.Y);
            PresentationSource source = PresentationSource.FromVisual(this);
            // Without a presentation source (window not shown yet), raw device pixels are used.
            // Example: a cursor at device (300, 150) on a 150% display becomes (200, 100), giving
            // Left 212 and Top 112 with offset 0.
            if (source != null && source.CompositionTarget != null)
            {
                position = source.CompositionTarget.TransformFromDevice.Transform(position);
            }

            Left = position.X + CURSOR_MARGIN + offset;
            Top = position.Y + CURSOR_MARGIN + offset;
        }

        /// <summary>
        /// ウィンドウを破棄する
        /// </summary>
        public void Destroy()
        {
            Close();
        }

        #endregion
    }
}
