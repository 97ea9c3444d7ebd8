/*
 * Records one tree edit as plain values plus a copy of the node, so it can be applied to a newer
 * tree at save time. Each Set method fills the fields its edit type uses: Add the parent path,
 * Update and Delete the target path and name, Move and rename both the target and the new
 * location, and the rest are left untouched.
 */
namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// ツリーの編集内容（保存時に最新のツリーに反映する）
    /// </summary>
    public abstract class TreeEdit<TTree, TItem>
        where TTree : FolderTree<TTree, TItem>
        where TItem : IndexItemVM
    {
        /// <summary>
        /// 編集の種類
        /// </summary>
        public enum EditType
        {
            Add,
            Update,
            Delete,
            Move,
        }

        /// <summary> 編集の種類 </summary>
        public EditType Type { get; set; }

        /// <summary> フォルダの編集か </summary>
        public bool IsFolder { get; set; }

        /// <summary> 記録時の要素の複製 </summary>
        public TTree NewTreeItem { get; set; }

        /// <summary> 対象のフルパス </summary>
        public string TargetFullPath { get; set; }

        /// <summary> 対象の名称 </summary>
        public string TargetName { get; set; }

        /// <summary> 対象の親フォルダのフルパス </summary>
        public string TargetParentFullPath { get; set; }

        /// <summary> 移動先・変更後のフルパス </summary>
        public string NewFullPath { get; set; }

        /// <summary> 移動先・変更後の名称 </summary>
        public string NewName { get; set; }

        /// <summary>
        /// 追加を記録する
        /// </summary>
        public void SetAddData(TTree treeItem)
        {
            SetData(EditType.Add, treeItem);
            // treeItem must already have a parent, because the parent's path is read here.
            TargetParentFullPath = treeItem.Parent.FullPath;
        }

        /// <summary>
        /// 更新を記録する
        /// </summary>
        public void SetUpdateData(TTree treeItem)
        {
            SetData(EditType.Update, treeItem);
            TargetFullPath = treeItem.FullPath;
            TargetName = treeItem.Name;
        }

        /// <summary>
        /// 削除を記録する
        /// </summary>
        public void SetDeleteData(TTree treeItem)
        {
            SetData(EditType.Delete, treeItem);
            TargetFullPath = treeItem.FullPath;
            TargetName = treeItem.Name;
        }

        /// <summary>
        /// 移動を記録する（移動元から外す前に呼ぶ）
        /// </summary>
        public void SetMoveData(TTree dragItem, TTree dropItem)
        {
            SetData(EditType.Move, dragItem);
            TargetFullPath = dragItem.FullPath;
            TargetName = dragItem.Name;
            // NewFullPath and NewName describe the drop target, not the moved item.
            NewFullPath = dropItem.FullPath;
            NewName = dropItem.Name;
        }

        /// <summary>
        /// フォルダ名の変更を、変更前のフォルダから変更後のフォルダへの更新として記録する
        /// </summary>
        public void SetRenameData(TTree beforeItem, TTree afterItem)
        {
            // The copy comes from afterItem, while the target fields keep the old path and name
            // and the new fields hold the changed ones.
            SetData(EditType.Update, afterItem);
            TargetFullPath = beforeItem.FullPath;
            TargetName = beforeItem.Name;
            NewFullPath = afterItem.FullPath;
            NewName = afterItem.Name;
        }

        /// <summary>
        /// 種類と記録時の要素の複製を設定する
        /// </summary>
        private void SetData(EditType type, TTree treeItem)
        {
            Type = type;
            IsFolder = treeItem.IsFolder;
            // CopyNode gives a separate node, so later edits to the live tree don't change what
            // was recorded.
            NewTreeItem = treeItem.CopyNode();
        }
    }
}
