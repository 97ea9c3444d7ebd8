namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// サインインしているユーザの情報
    /// </summary>
    public class DpUserInfo
    {
        /// <summary> 認識（部門）コード </summary>
        private readonly string _ninsiki;

        /// <summary> 社内ユーザか </summary>
        private readonly bool _isInternalUser;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DpUserInfo(string ninsiki, bool isInternalUser)
        {
            _ninsiki = ninsiki;
            _isInternalUser = isInternalUser;
        }

        /// <summary> 認識コードを返す </summary>
        public string GetNinsiki()
        {
            return _ninsiki;
        }

        /// <summary> 社内ユーザかを返す </summary>
        public bool IsInternalUser()
        {
            return _isInternalUser;
        }
    }
}
