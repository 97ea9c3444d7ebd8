using System.Collections.Generic;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// 提案素材インデックス
    /// </summary>
    public class ProposedIndexVM : IndexVM<ProposedImage, ProposedImageVM>
    {
        /// <summary> VA Cloudのルートからの提案素材フォルダ（ローカルの作業フォルダ名） </summary>
        public const string TEIAN = "Teian/";

        /// <summary> VA Cloudのルートからの提案素材フォルダのパス </summary>
        public const string TEIAN_PATH = "/" + TEIAN;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ProposedIndexVM(DpUserInfo userInfo) : base(TEIAN_PATH, true, o => new ProposedImageVM(o))
        {
        }

        /// <summary> 提案素材の一覧 </summary>
        public List<ProposedImageVM> ProposedImageList
        {
            get { return Items; }
        }
    }
}
