using Lorvolin.LuminousPlanner.Service;

namespace Lorvolin.LuminousPlanner.Common.Service
{
    /// <summary>
    /// ユーザ登録小組
    /// </summary>
    public class UserProductItem : IndexItem
    {
        /// <summary> 品番 </summary>
        public string Hinban { get; set; } = string.Empty;

        /// <summary> 品名 </summary>
        public string Hinmei { get; set; } = string.Empty;

        /// <summary> 価格（負の値は未入力） </summary>
        public decimal Price { get; set; } = -1;

        /// <summary> フォルダ </summary>
        public string Folder { get; set; } = string.Empty;
    }
}
