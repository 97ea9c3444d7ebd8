/*
 * Binds the index to the sample plan folder under the cloud root and wraps each row as a
 * SamplePlanVM. The user's IsInternalUser result decides whether folders are read from the
 * internal or the customer tree.
 */
using System.Collections.Generic;
using System.IO;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// サンプルプランインデックス
    /// </summary>
    public class SamplePlanIndexVM : IndexVM<SamplePlan, SamplePlanVM>
    {
        /// <summary> VA Cloudのルートからのサンプルプランフォルダ（ローカルの作業フォルダ名） </summary>
        public const string SAMPLE_PLAN = "SamplePlan/";

        /// <summary> VA Cloudのルートからのサンプルプランフォルダのパス </summary>
        public const string SAMPLE_PLAN_PATH = "/" + SAMPLE_PLAN;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SamplePlanIndexVM(DpUserInfo userInfo) : base(SAMPLE_PLAN_PATH, userInfo.IsInternalUser(), o => new SamplePlanVM(o))
        {
        }

        /// <summary> サンプルプランの一覧 </summary>
        public List<SamplePlanVM> SamplePlanList
        {
            // Returns the list Items holds now; LoadIndex and ReplaceItems replace it, so a
            // reference taken earlier goes stale.
            get { return Items; }
        }

        /// <summary>
        /// サンプルプランのPDFのURLを返す（画像のURLの拡張子を「.pdf」にしたもの）
        /// </summary>
        public string GetPdfUrl(SamplePlanVM plan)
        {
            // ChangeExtension swaps only the extension: "/SamplePlan/a-2.png" becomes
            // "/SamplePlan/a-2.pdf", and a path without an extension gets ".pdf" appended.
            return Path.ChangeExtension(GetImageUrl(plan), ".pdf");
        }
    }
}
