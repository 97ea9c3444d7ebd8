namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// サンプルプランの編集内容
    /// </summary>
    public class SamplePlanEdit : TreeEdit<SamplePlanTree, SamplePlanVM>
    {
    }
}
