namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// ユーザ登録小組の編集内容
    /// </summary>
    public class UserProductEdit : TreeEdit<UserProductTree, UserProductItemVM>
    {
    }
}
