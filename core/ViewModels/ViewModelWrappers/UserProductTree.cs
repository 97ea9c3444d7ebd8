/*
 * Tree node for user products, holding a UserProductItemVM as its item. Each constructor that
 * calls the base passes true as the tree flag, as UserProductIndexVM does, so only one tree side
 * is in use. New folders and new data are marked IsNewItem, and CopyNode builds the copies that
 * TreeEdit records.
 */
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Common.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// ユーザ登録小組ツリーの要素（表示フォルダはフォルダ項目）
    /// </summary>
    public class UserProductTree : FolderTree<UserProductTree, UserProductItemVM>
    {
        /// <summary>
        /// コンストラクタ（パスの1階層からフォルダを作成）
        /// </summary>
        public UserProductTree(string name) : base(name, true)
        {
        }

        /// <summary>
        /// コンストラクタ（ユーザ登録小組から作成）
        /// </summary>
        public UserProductTree(UserProductItemVM item) : base(item, true)
        {
        }

        /// <summary>
        /// コンストラクタ（新規フォルダ）
        /// </summary>
        public UserProductTree(string name, DpUserInfo user) : base(name, true)
        {
            IsNewItem = true;
            // A new folder also carries its own data item, created without an ID.
            UserProductItem = new UserProductItemVM(NewData<Common.Service.UserProductItem>(user));
        }

        /// <summary>
        /// コンストラクタ（新規データ）
        /// </summary>
        public UserProductTree(DpUserInfo user, string id) : base(new UserProductItemVM(NewData<Common.Service.UserProductItem>(user, id)), true)
        {
            IsNewItem = true;
        }

        /// <summary>
        /// コンストラクタ（複製）
        /// </summary>
        public UserProductTree(UserProductTree tree)
        {
            // All state comes from the other node, which CopyNode passes as this node.
            Copy(tree);
        }

        /// <summary> ユーザ登録小組情報 </summary>
        public UserProductItemVM UserProductItem
        {
            get { return Item; }
            set { Item = value; }
        }

        internal override UserProductTree CopyNode()
        {
            return new UserProductTree(this);
        }
    }
}
