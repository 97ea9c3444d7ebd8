/*
 * Tree node for sample plans, holding a SamplePlanVM as its item plus three local values about the
 * files registered for it. New folders and new data take their tree side from the user's
 * IsInternalUser result, while nodes built from a path segment or a loaded plan take it as an
 * argument. Copy and ClearEditInfo extend the base versions to cover the three file values.
 */
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// サンプルプランツリーの要素
    /// 新規作成する要素はユーザに合わせて社内向け（社内ユーザ）またはお客様向けのツリーに属する
    /// </summary>
    public class SamplePlanTree : PublicFolderTree<SamplePlanTree, SamplePlanVM>
    {
        /// <summary>
        /// コンストラクタ（新規フォルダ）
        /// </summary>
        public SamplePlanTree(string name, DpUserInfo user) : base(name, user.IsInternalUser())
        {
            IsNewItem = true;
            // A new folder also carries its own data item, created without an ID.
            SamplePlan = new SamplePlanVM(NewData<Service.SamplePlan>(user));
        }

        /// <summary>
        /// コンストラクタ（新規データ）
        /// </summary>
        public SamplePlanTree(DpUserInfo user, string id) : base(new SamplePlanVM(NewData<Service.SamplePlan>(user, id)), user.IsInternalUser())
        {
            IsNewItem = true;
        }

        /// <summary>
        /// コンストラクタ（複製）
        /// </summary>
        public SamplePlanTree(SamplePlanTree tree)
        {
            // Goes through the overridden Copy, so the file values are carried over too.
            Copy(tree);
        }

        /// <summary>
        /// コンストラクタ（パスの1階層からフォルダを作成）
        /// </summary>
        public SamplePlanTree(string name, bool isSyanai) : base(name, isSyanai)
        {
        }

        /// <summary>
        /// コンストラクタ（サンプルプランから作成）
        /// </summary>
        public SamplePlanTree(SamplePlanVM plan, bool isSyanai) : base(plan, isSyanai)
        {
        }

        /// <summary> サンプルプラン情報 </summary>
        public SamplePlanVM SamplePlan
        {
            get { return Item; }
            set { Item = value; }
        }

        /// <summary> 登録したPDFのローカルファイル </summary>
        public string LocalPdfFile { get; set; }

        /// <summary> 登録元の画像ファイル名 </summary>
        public string SourceImageFileName { get; set; }

        /// <summary> 登録元のPDFファイル名 </summary>
        public string SourcePdfFileName { get; set; }

        public override void Copy(SamplePlanTree other)
        {
            // The file values are copied before the base state, so a TreeEdit snapshot made
            // through CopyNode keeps the registered files.
            LocalPdfFile = other.LocalPdfFile;
            SourceImageFileName = other.SourceImageFileName;
            SourcePdfFileName = other.SourcePdfFileName;
            base.Copy(other);
        }

        public override void ClearEditInfo()
        {
            // The local file info is cleared together with the base edit state.
            LocalPdfFile = null;
            SourceImageFileName = null;
            SourcePdfFileName = null;
            base.ClearEditInfo();
        }

        internal override SamplePlanTree CopyNode()
        {
            return new SamplePlanTree(this);
        }
    }
}
