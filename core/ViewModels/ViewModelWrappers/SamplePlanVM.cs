using Lorvolin.LuminousPlanner.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// サンプルプランVM
    /// </summary>
    public class SamplePlanVM : PublicItemVM
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SamplePlanVM(SamplePlan dataModel) : base(dataModel)
        {
        }
    }
}
