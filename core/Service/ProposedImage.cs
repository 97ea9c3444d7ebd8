namespace Lorvolin.LuminousPlanner.Service
{
    /// <summary>
    /// 提案素材
    /// </summary>
    public class ProposedImage : PublicIndexItem
    {
        /// <summary> 公開フラグ（値がある素材は検索の対象外） </summary>
        public string OpenFlg { get; set; } = string.Empty;
    }
}
