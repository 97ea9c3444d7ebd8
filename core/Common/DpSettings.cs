namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// 設定
    /// </summary>
    public class DpSettings
    {
        /// <summary> インスタンス </summary>
        public static DpSettings Instance { get; } = new DpSettings();

        /// <summary> VA Cloud（WebDAVサーバー）のアドレス </summary>
        public string VACloudAddress { get; set; }

        /// <summary> MIDEA（商品マスタ）のアドレス </summary>
        public string MideaAddress { get; set; }

        /// <summary>
        /// 部門の項目を編集できるか
        /// 部門が空の項目（最上位フォルダ）は誰も編集できない。社内ユーザは全部門、社外ユーザは自部門のみ
        /// </summary>
        public bool CheckEditableDivision(string division, string ninsiki, bool isInternalUser)
        {
            if (string.IsNullOrEmpty(division))
            {
                return false;
            }

            return isInternalUser || division == ninsiki;
        }
    }
}
