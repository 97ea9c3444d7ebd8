/*
 * Wraps a UserProductItem for editing; each setter writes to the data model and then raises
 * OnEdited for that property. One Folder value serves both trees.
 */
using Lorvolin.LuminousPlanner.Common.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// ユーザ登録小組VM
    /// </summary>
    public class UserProductItemVM : IndexItemVM
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UserProductItemVM(UserProductItem dataModel) : base(dataModel)
        {
        }

        /// <summary> データモデル </summary>
        private UserProductItem Model
        {
            get { return (UserProductItem)DataModel; }
        }

        /// <summary> 品番 </summary>
        public string Hinban
        {
            get { return Model.Hinban; }
            set { Model.Hinban = value; OnEdited(() => Hinban); }
        }

        /// <summary> 品名 </summary>
        public string Hinmei
        {
            get { return Model.Hinmei; }
            set { Model.Hinmei = value; OnEdited(() => Hinmei); }
        }

        /// <summary> 価格（負の値は未入力） </summary>
        public decimal Price
        {
            get { return Model.Price; }
            set { Model.Price = value; OnEdited(() => Price); }
        }

        /// <summary> フォルダ </summary>
        public string Folder
        {
            get { return Model.Folder; }
            set { Model.Folder = value; OnEdited(() => Folder); }
        }

        internal override string GetFolder(bool isSyanai)
        {
            // The isSyanai flag is ignored, so the internal and customer views share the same
            // Folder.
            return Folder;
        }

        internal override void SetFolder(bool isSyanai, string folder)
        {
            // Goes through the Folder setter, so a folder change also raises OnEdited.
            Folder = folder;
        }
    }
}
