/*
 * Wraps one index row so that readers and writers go straight to the data model. Properties the
 * user edits call OnEdited, which raises both PropertyChanged and the internal Edited event that
 * FolderTree listens to, while bookkeeping fields such as Id and the entry and update stamps only
 * notify. Changes to either publication date rerun the expiration check, which stores its message
 * through SetError. PublicItemVM adds the in-house and customer folders and maps the tree kind
 * onto one of them.
 */
using System;
using System.Collections.Generic;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.Properties;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// インデックスファイルの1行のVM（プロパティはデータモデルを直接読み書きする）
    /// </summary>
    public abstract class IndexItemVM : ViewModelBase
    {
        /// <summary>
        /// ユーザが編集できる項目が変更された
        /// </summary>
        internal event EventHandler Edited;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected IndexItemVM(IndexItem dataModel)
        {
            // The model must be assigned before Validate, which reads the dates through it; a
            // loaded row whose expiration precedes its opening starts out with an error.
            DataModel = dataModel;
            Validate();
        }

        /// <summary> データモデル </summary>
        public IndexItem DataModel { get; private set; }

        /// <summary> ツリーの種類に合わせて整形したフォルダ（保存しない） </summary>
        public string FormatedFolder { get; set; }

        /// <summary> ID </summary>
        public string Id
        {
            get { return DataModel.Id; }
            // Id only notifies, so assigning it never marks a tree node edited; the same holds for
            // the entry and update fields below.
            set { DataModel.Id = value; OnPropertyChanged(() => Id); }
        }

        /// <summary> ファイル名 </summary>
        public string FileName
        {
            get { return DataModel.FileName; }
            // No equality check is made, so assigning the current value still raises Edited.
            set { DataModel.FileName = value; OnEdited(() => FileName); }
        }

        /// <summary> サーバー上のパス </summary>
        public string ServerPath
        {
            get { return DataModel.ServerPath; }
            set { DataModel.ServerPath = value; OnEdited(() => ServerPath); }
        }

        /// <summary> 公開期間開始日 </summary>
        public DateTime OpenDate
        {
            get { return DataModel.OpenDate; }
            // Validate runs before OnEdited so the error state is current when listeners react.
            set { DataModel.OpenDate = value; Validate(); OnEdited(() => OpenDate); }
        }

        /// <summary> 公開期間終了日 </summary>
        public DateTime? ExpirationDate
        {
            get { return DataModel.ExpirationDate; }
            // Setting null clears any expiration error.
            set { DataModel.ExpirationDate = value; Validate(); OnEdited(() => ExpirationDate); }
        }

        /// <summary> 登録部門 </summary>
        public string EntryDepart
        {
            get { return DataModel.EntryDepart; }
            set { DataModel.EntryDepart = value; OnPropertyChanged(() => EntryDepart); }
        }

        /// <summary> 登録日 </summary>
        public DateTime EntryDate
        {
            get { return DataModel.EntryDate; }
            set { DataModel.EntryDate = value; OnPropertyChanged(() => EntryDate); }
        }

        /// <summary> 更新部門 </summary>
        public string UpdateDepart
        {
            get { return DataModel.UpdateDepart; }
            set { DataModel.UpdateDepart = value; OnPropertyChanged(() => UpdateDepart); }
        }

        /// <summary> 更新日 </summary>
        public DateTime UpDate
        {
            get { return DataModel.UpDate; }
            set { DataModel.UpDate = value; OnPropertyChanged(() => UpDate); }
        }

        /// <summary> ログインユーザが編集できるか </summary>
        public bool IsEditableUser
        {
            get
            {
                // Reads the global signed-in user, which must be set before this getter runs.
                DpUserInfo user = MainUtilVM.Instance.DpUserInfo;
                // A row with an empty EntryDepart is never editable; otherwise an internal user
                // may edit any row, and an external user with code "0123" only rows whose
                // EntryDepart is "0123".
                return DpSettings.Instance.CheckEditableDivision(EntryDepart, user.GetNinsiki(), user.IsInternalUser());
            }
        }

        /// <summary>
        /// サーバー上のファイルのフォルダ階層（IDの先頭4桁、次の2桁）を返す
        /// </summary>
        public List<string> GetFolderLevel()
        {
            // An id "ABCD12XYZ" gives ["ABCD", "12"]; an id shorter than six characters, including
            // a folder row's empty id, throws ArgumentOutOfRangeException.
            return new List<string>() { Id.Substring(0, 4), Id.Substring(4, 2) };
        }

        /// <summary>
        /// データモデルを複製したVMを返す
        /// </summary>
        internal IndexItemVM CopyItem()
        {
            // Activator needs a public constructor on the concrete VM type that accepts the cloned
            // model; the clone is a separate model object, and the copy starts with no Edited
            // subscribers.
            IndexItemVM copy = (IndexItemVM)Activator.CreateInstance(GetType(), DataModel.Clone());
            // FormatedFolder lives only on the VM, so it is carried over by hand.
            copy.FormatedFolder = FormatedFolder;
            return copy;
        }

        /// <summary>
        /// ツリーの種類（社内向けか）に応じたフォルダを返す
        /// </summary>
        internal abstract string GetFolder(bool isSyanai);

        /// <summary>
        /// ツリーの種類（社内向けか）に応じたフォルダを設定する
        /// </summary>
        internal abstract void SetFolder(bool isSyanai, string folder);

        /// <summary>
        /// ユーザが編集できる項目の変更を通知する
        /// </summary>
        protected void OnEdited<T>(System.Linq.Expressions.Expression<Func<T>> propertyExpression)
        {
            // PropertyChanged goes out before Edited.
            OnPropertyChanged(propertyExpression);
            Edited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 公開期間の入力チェック
        /// </summary>
        private void Validate()
        {
            // An expiration equal to the opening date is allowed, and the comparison includes the
            // time of day.
            bool isError = ExpirationDate.HasValue && ExpirationDate.Value < OpenDate;
            SetError(nameof(ExpirationDate), isError ? Resources.ERROR_MSG_EXPIRATION_BEFORE_OPEN : null);
        }
    }

    /// <summary>
    /// 社内向け・お客様向けフォルダを持つ行のVM
    /// </summary>
    public abstract class PublicItemVM : IndexItemVM
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected PublicItemVM(PublicIndexItem dataModel) : base(dataModel)
        {
        }

        /// <summary> データモデル </summary>
        private PublicIndexItem Model
        {
            // The constructor only accepts a PublicIndexItem and DataModel cannot be reassigned,
            // so this cast always succeeds.
            get { return (PublicIndexItem)DataModel; }
        }

        /// <summary> 社内向けフォルダ </summary>
        public string InFolder
        {
            get { return Model.InFolder; }
            set { Model.InFolder = value; OnEdited(() => InFolder); }
        }

        /// <summary> お客様向けフォルダ </summary>
        public string OutFolder
        {
            get { return Model.OutFolder; }
            set { Model.OutFolder = value; OnEdited(() => OutFolder); }
        }

        /// <summary> 公開 </summary>
        public bool IsPublic
        {
            get { return Model.IsPublic; }
            set { Model.IsPublic = value; OnEdited(() => IsPublic); }
        }

        internal override string GetFolder(bool isSyanai)
        {
            // True selects the in-house folder, false the customer one.
            return isSyanai ? InFolder : OutFolder;
        }

        internal override void SetFolder(bool isSyanai, string folder)
        {
            if (isSyanai)
            {
                // Writing through the properties raises Edited for the owning tree node.
                InFolder = folder;
            }
            else
            {
                OutFolder = folder;
            }
        }
    }
}
