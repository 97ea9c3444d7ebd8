/*
 * Gives view models property-change notification and per-property validation errors. Subclasses
 * call SetProperty or OnPropertyChanged from their setters and SetError from their validation, and
 * SetError also re-announces HasErrors so bound error indicators refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// ViewModelの基底クラス（プロパティ変更通知と入力エラー通知）
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary> プロパティ名ごとのエラー </summary>
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary> エラーが存在するか </summary>
        public virtual bool HasErrors
        {
            get { return _errors.Count > 0; }
        }

        /// <summary>
        /// 指定プロパティのエラーを返す
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            // A null or empty name asks for the errors of the whole object, so every stored
            // message is returned.
            if (string.IsNullOrEmpty(propertyName))
            {
                return _errors.Values.ToList();
            }
            string error;
            // Each property holds at most one message, so the result has zero or one element.
            return _errors.TryGetValue(propertyName, out error) ? new[] { error } : new string[0];
        }

        /// <summary>
        /// プロパティ変更を通知する
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // The lambda body must be a plain member access such as () => Name; any other
            // expression shape makes this cast throw InvalidCastException.
            OnPropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }

        /// <summary>
        /// プロパティ変更を通知する
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 値が変わった場合にプロパティを設定して変更を通知する
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values leave the field alone and raise nothing; the bool result lets callers
            // react only to real changes, as FolderTree does for IsEdited.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// 指定プロパティのエラーを設定する（nullで解除）
        /// </summary>
        protected void SetError(string propertyName, string error)
        {
            string current;
            // An absent key leaves current null, so clearing a property that has no error, or
            // setting the same message again, returns without raising events.
            _errors.TryGetValue(propertyName, out current);
            if (current == error)
            {
                return;
            }

            if (error == null)
            {
                _errors.Remove(propertyName);
            }
            else
            {
                _errors[propertyName] = error;
            }
            // ErrorsChanged goes out first, then HasErrors is re-notified because its value comes
            // from the dictionary count.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
        }
    }
}
