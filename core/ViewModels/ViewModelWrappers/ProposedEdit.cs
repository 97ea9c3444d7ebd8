namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// 提案素材の編集内容
    /// </summary>
    public class ProposedEdit : TreeEdit<ProposedTree, ProposedImageVM>
    {
    }
}
