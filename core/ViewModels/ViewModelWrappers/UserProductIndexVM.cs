/*
 * Binds the index to the user product folder under the cloud root, always on the internal-tree
 * side, and wraps each row as a UserProductItemVM.
 */
using System.Collections.Generic;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Common.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// ユーザ登録小組インデックス
    /// </summary>
    public class UserProductIndexVM : IndexVM<UserProductItem, UserProductItemVM>
    {
        /// <summary> VA Cloudのルートからのユーザ登録小組フォルダ（ローカルの作業フォルダ名） </summary>
        public const string USER_TOROKU = "UserToroku/";

        /// <summary> VA Cloudのルートからのユーザ登録小組フォルダのパス </summary>
        public const string USER_TOROKU_PATH = "/" + USER_TOROKU;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UserProductIndexVM(DpUserInfo userInfo) : base(USER_TOROKU_PATH, true, o => new UserProductItemVM(o))
        {
        }

        /// <summary> ユーザ登録小組の一覧 </summary>
        public List<UserProductItemVM> UserProductItemList
        {
            // Exposes the current Items list; LoadIndex and ReplaceItems swap it for a new one, so
            // fetch it again after either call.
            get { return Items; }
        }
    }
}
