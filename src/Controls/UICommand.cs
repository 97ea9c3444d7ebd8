/*
 * An ICommand that carries a display label and hands execution and the enabled check to the
 * delegates given at construction.
 */
using System;
using System.Windows.Input;

namespace Lorvolin.LuminousPlanner.Controls
{
    /// <summary>
    /// 表示名を持つコマンド
    /// </summary>
    public class UICommand : ICommand
    {
        #region フィールド

        /// <summary> 実行処理 </summary>
        private readonly Action<object> _execute;

        /// <summary> 実行可否判定 </summary>
        private readonly Predicate<object> _canExecute;

        #endregion

        #region プロパティ

        /// <summary> 表示名 </summary>
        public string Label { get; private set; }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UICommand(string label, Action<object> execute, Predicate<object> canExecute)
        {
            Label = label;
            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region ICommand

        /// <summary> 実行可否の変更通知 </summary>
        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF asks CanExecute
            // again after input and focus changes; nothing here raises the event directly.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// 実行可能か
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command is always executable.
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// 実行する
        /// </summary>
        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        #endregion
    }
}
