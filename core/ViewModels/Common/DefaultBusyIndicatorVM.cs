/*
 * Holds the bindable state of the busy indicator's cancel option and progress bar. Every setter
 * raises PropertyChanged even when the value is unchanged, since none of them goes through
 * SetProperty.
 */
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.ViewModels.Common
{
    /// <summary>
    /// ビジー表示の内容
    /// </summary>
    public class DefaultBusyIndicatorVM : ViewModelBase
    {
        /// <summary> キャンセル可能か </summary>
        private bool _canCancel;
        public bool CanCancel
        {
            get { return _canCancel; }
            set
            {
                _canCancel = value;
                OnPropertyChanged(() => CanCancel);
            }
        }

        /// <summary> 標準のプログレスバーを表示するか </summary>
        private bool _useDefaultProgressBar;
        public bool UseDefaultProgressBar
        {
            get { return _useDefaultProgressBar; }
            set
            {
                _useDefaultProgressBar = value;
                OnPropertyChanged(() => UseDefaultProgressBar);
            }
        }

        /// <summary> 最大値 </summary>
        private double _maximum;
        /// <summary>
        /// Maximum and Value are independent; setting one does not adjust the other.
        /// </summary>
        public double Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                OnPropertyChanged(() => Maximum);
            }
        }

        /// <summary> 現在値 </summary>
        private double _value;
        /// <summary>
        /// Value is not clamped to zero or to Maximum; whatever is set is passed on as is.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged(() => Value);
            }
        }
    }
}
