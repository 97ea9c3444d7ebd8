/*
 * Tree node for proposed images, holding a ProposedImageVM as its item. Constructors cover new
 * folders and new data, both marked IsNewItem, as well as copies and nodes built from a path
 * segment or a loaded image; CopyNode supplies the snapshots that TreeEdit records.
 */
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// 提案素材ツリーの要素
    /// </summary>
    public class ProposedTree : PublicFolderTree<ProposedTree, ProposedImageVM>
    {
        /// <summary>
        /// コンストラクタ（新規フォルダ）
        /// </summary>
        public ProposedTree(string name, DpUserInfo user, bool isSyanai) : base(name, isSyanai)
        {
            IsNewItem = true;
            // A new folder also carries its own data item, created without an ID.
            ProposedImage = new ProposedImageVM(NewData<Service.ProposedImage>(user));
        }

        /// <summary>
        /// コンストラクタ（新規データ）
        /// </summary>
        public ProposedTree(DpUserInfo user, string id, bool isSyanai) : base(new ProposedImageVM(NewData<Service.ProposedImage>(user, id)), isSyanai)
        {
            IsNewItem = true;
        }

        /// <summary>
        /// コンストラクタ（複製）
        /// </summary>
        public ProposedTree(ProposedTree tree, bool isSyanai)
        {
            Copy(tree);
            // Copy brings over the other node's state; IsSyanai is then taken from the argument,
            // which CopyNode passes as this node's own value.
            IsSyanai = isSyanai;
        }

        /// <summary>
        /// コンストラクタ（パスの1階層からフォルダを作成）
        /// </summary>
        public ProposedTree(string name, bool isSyanai) : base(name, isSyanai)
        {
        }

        /// <summary>
        /// コンストラクタ（素材から作成）
        /// </summary>
        public ProposedTree(ProposedImageVM image, bool isSyanai) : base(image, isSyanai)
        {
        }

        /// <summary> 提案素材情報 </summary>
        public ProposedImageVM ProposedImage
        {
            get { return Item; }
            set { Item = value; }
        }

        internal override ProposedTree CopyNode()
        {
            // Returns a separate node with the same tree side.
            return new ProposedTree(this, IsSyanai);
        }
    }
}
