using System;

namespace Lorvolin.LuminousPlanner.Service
{
    /// <summary>
    /// インデックスファイルの1行（データまたはフォルダの情報）
    /// IDが空の行はフォルダの情報を表す。文字列の項目は読み込んだ行と同じく空文字で始まる
    /// </summary>
    public abstract class IndexItem
    {
        /// <summary> ID </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary> ファイル名 </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary> サーバー上のパス（フォルダのルートからの相対パス） </summary>
        public string ServerPath { get; set; } = string.Empty;

        /// <summary> 公開期間開始日 </summary>
        public DateTime OpenDate { get; set; }

        /// <summary> 公開期間終了日 </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary> 登録部門 </summary>
        public string EntryDepart { get; set; } = string.Empty;

        /// <summary> 登録日 </summary>
        public DateTime EntryDate { get; set; }

        /// <summary> 更新部門 </summary>
        public string UpdateDepart { get; set; } = string.Empty;

        /// <summary> 更新日 </summary>
        public DateTime UpDate { get; set; }

        /// <summary>
        /// 指定の情報の全項目をコピーする
        /// </summary>
        public void Copy(IndexItem other)
        {
            foreach (var property in GetType().GetProperties())
            {
                property.SetValue(this, property.GetValue(other));
            }
        }

        /// <summary>
        /// 複製を返す
        /// </summary>
        internal IndexItem Clone()
        {
            return (IndexItem)MemberwiseClone();
        }
    }

    /// <summary>
    /// 社内向け・お客様向けフォルダを持つインデックスファイルの1行
    /// </summary>
    public abstract class PublicIndexItem : IndexItem
    {
        /// <summary> 社内向けフォルダ </summary>
        public string InFolder { get; set; } = string.Empty;

        /// <summary> お客様向けフォルダ </summary>
        public string OutFolder { get; set; } = string.Empty;

        /// <summary> 公開 </summary>
        public bool IsPublic { get; set; }
    }
}
