namespace Lorvolin.LuminousPlanner.Service
{
    /// <summary>
    /// サンプルプラン
    /// </summary>
    public class SamplePlan : PublicIndexItem
    {
    }
}
