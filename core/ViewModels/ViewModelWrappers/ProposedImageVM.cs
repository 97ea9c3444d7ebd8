/*
 * Wraps a ProposedImage for editing and adds its open flag to the members it gets from
 * PublicItemVM.
 */
using Lorvolin.LuminousPlanner.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// 提案素材VM
    /// </summary>
    public class ProposedImageVM : PublicItemVM
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ProposedImageVM(ProposedImage dataModel) : base(dataModel)
        {
        }

        /// <summary> 公開フラグ </summary>
        public string OpenFlg
        {
            get { return ((ProposedImage)DataModel).OpenFlg; }
            // Writes to the data model first, then raises OnEdited for this property.
            set { ((ProposedImage)DataModel).OpenFlg = value; OnEdited(() => OpenFlg); }
        }
    }
}
