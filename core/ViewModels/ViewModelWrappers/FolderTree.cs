/*
 * Builds the view-model tree behind the folder views: a node is either a folder made from a path
 * segment or a data node wrapping an IndexItemVM, and TTree is the concrete node type so Parent
 * and Children are typed without casts. AddChild links a node under a parent and can rewrite its
 * FullPath and stored folder from the parent's path. A node becomes edited when a folder is
 * renamed, when an image file or a pending batch change is set, or when its item raises Edited,
 * which the Item setter subscribes to. Copy and ClearEditInfo write backing fields directly and
 * then raise one all-properties notification instead of triggering per-setter side effects.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.Properties;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// フォルダツリーの要素（フォルダまたはデータ）
    /// </summary>
    public abstract class FolderTree<TTree, TItem> : ViewModelBase
        where TTree : FolderTree<TTree, TItem>
        where TItem : IndexItemVM
    {
        #region コンストラクタ

        /// <summary>
        /// コンストラクタ（複製用）
        /// </summary>
        protected FolderTree()
        {
            // ServerEdaNo starts at -1, the not-yet-numbered marker, which ClearEditInfo restores.
            Children = new ObservableCollection<TTree>();
            ServerEdaNo = -1;
        }

        /// <summary>
        /// コンストラクタ（パスの1階層からフォルダを作成。追加されるまでは最上位フォルダ）
        /// </summary>
        protected FolderTree(string name, bool isSyanai) : this()
        {
            IsSyanai = isSyanai;
            // IsFolder must be set before ValidateName, which only checks folders; writing _name
            // directly keeps a new folder from being marked edited.
            IsFolder = true;
            _name = name;
            ValidateName();
            // Until AddChild rewrites it, a folder "A" sits at the top level as "/A/".
            FullPath = string.Format("/{0}/", name);
        }

        /// <summary>
        /// コンストラクタ（データからデータ要素を作成）
        /// </summary>
        protected FolderTree(TItem item, bool isSyanai) : this()
        {
            IsSyanai = isSyanai;
            // Assigning through the property subscribes this node to the item's Edited event.
            Item = item;
            _name = item.FileName;
            // A FormatedFolder of "/A/B/" and a file "x.png" give "/A/B/x.png/"; IsFolder stays
            // false, so the name is never flagged as invalid.
            FullPath = item.FormatedFolder + item.FileName + "/";
        }

        #endregion

        #region プロパティ

        /// <summary> 社内向けツリーの要素か（表示フォルダを社内向け・お客様向けのどちらで読み書きするか） </summary>
        protected bool IsSyanai { get; set; }

        /// <summary> フォルダまたはデータの情報 </summary>
        private TItem _item;
        protected TItem Item
        {
            get { return _item; }
            set
            {
                // The old item is unsubscribed so its later edits no longer mark this node.
                if (_item != null)
                {
                    _item.Edited -= OnItemEdited;
                }
                _item = value;
                if (_item != null)
                {
                    _item.Edited += OnItemEdited;
                }
                // An empty name tells listeners that every property may have changed, since
                // DispFolder reads through the item.
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary> 名称（フォルダ名またはファイル名） </summary>
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                // Only a real change to a folder's name marks it edited; renaming a data node does
                // not, and validation reruns either way.
                if (SetProperty(ref _name, value) && IsFolder)
                {
                    IsEdited = true;
                }
                ValidateName();
            }
        }

        /// <summary> フルパス（フォルダは「/A/B/」、データはフォルダのパス＋ファイル名＋「/」） </summary>
        private string _fullPath;
        public string FullPath
        {
            get { return _fullPath; }
            set { SetProperty(ref _fullPath, value); }
        }

        /// <summary> 表示ツリーのフォルダ（データに保存されたフォルダ） </summary>
        public string DispFolder
        {
            // With IsSyanai true this reads the item's InFolder, otherwise its OutFolder; a node
            // without an item has no display folder and ignores sets.
            get { return Item == null ? null : Item.GetFolder(IsSyanai); }
            set
            {
                if (Item != null)
                {
                    // Setting the folder raises the item's Edited even for an unchanged value,
                    // which marks this node edited through OnItemEdited.
                    Item.SetFolder(IsSyanai, value);
                }
            }
        }

        /// <summary> フォルダか </summary>
        public bool IsFolder { get; private set; }

        /// <summary> 親フォルダ </summary>
        public TTree Parent { get; private set; }

        /// <summary> 子要素 </summary>
        public ObservableCollection<TTree> Children { get; private set; }

        /// <summary> 編集済みか </summary>
        private bool _isEdited;
        public bool IsEdited
        {
            get { return _isEdited; }
            set { SetProperty(ref _isEdited, value); }
        }

        /// <summary> 新規作成した要素か </summary>
        public bool IsNewItem { get; set; }

        /// <summary> 移動した要素か </summary>
        public bool IsMoveItem { get; set; }

        /// <summary> 選択されているか </summary>
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary> 展開されているか </summary>
        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetProperty(ref _isExpanded, value); }
        }

        /// <summary> 登録した画像のローカルファイル </summary>
        private string _localImageFile;
        public string LocalImageFile
        {
            get { return _localImageFile; }
            set
            {
                // Setting a non-empty file marks the node edited; clearing it to null or empty
                // leaves IsEdited as it was.
                if (SetProperty(ref _localImageFile, value) && !string.IsNullOrEmpty(value))
                {
                    IsEdited = true;
                }
            }
        }

        /// <summary> サーバー上のファイルの枝番（採番前は-1） </summary>
        public int ServerEdaNo { get; set; }

        /// <summary> ローカルファイルの枝番 </summary>
        public int LocalEdaNo { get; set; }

        /// <summary> 公開期間開始日を一括変更するか </summary>
        private bool _isBatchChangeOpenDate;
        public bool IsBatchChangeOpenDate
        {
            get { return _isBatchChangeOpenDate; }
            // The batch-change setters go through SetBatchProperty, so each of them may mark the
            // node edited.
            set { SetBatchProperty(ref _isBatchChangeOpenDate, value); }
        }

        /// <summary> 一括変更する公開期間開始日 </summary>
        private DateTime? _batchChangeOpenDate;
        public DateTime? BatchChangeOpenDate
        {
            get { return _batchChangeOpenDate; }
            set { SetBatchProperty(ref _batchChangeOpenDate, value); }
        }

        /// <summary> 公開期間開始日の一括変更をサブフォルダにも適用するか </summary>
        private bool _isBatchChangeOpenDateSubFolder;
        public bool IsBatchChangeOpenDateSubFolder
        {
            get { return _isBatchChangeOpenDateSubFolder; }
            set { SetBatchProperty(ref _isBatchChangeOpenDateSubFolder, value); }
        }

        /// <summary> 公開期間終了日を一括変更するか </summary>
        private bool _isBatchChangeExpirationDate;
        public bool IsBatchChangeExpirationDate
        {
            get { return _isBatchChangeExpirationDate; }
            set { SetBatchProperty(ref _isBatchChangeExpirationDate, value); }
        }

        /// <summary> 一括変更する公開期間終了日 </summary>
        private DateTime? _batchChangeExpirationDate;
        public DateTime? BatchChangeExpirationDate
        {
            get { return _batchChangeExpirationDate; }
            set { SetBatchProperty(ref _batchChangeExpirationDate, value); }
        }

        /// <summary> 公開期間終了日の一括変更をサブフォルダにも適用するか </summary>
        private bool _isBatchChangeExpirationDateSubFolder;
        public bool IsBatchChangeExpirationDateSubFolder
        {
            get { return _isBatchChangeExpirationDateSubFolder; }
            set { SetBatchProperty(ref _isBatchChangeExpirationDateSubFolder, value); }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// 子要素を追加する
        /// </summary>
        /// <param name="child">追加する要素</param>
        /// <param name="isUpdatePath">子要素のパスと表示フォルダをこのフォルダに合わせるか</param>
        /// <param name="isSort">追加後に並び替えるか</param>
        public void AddChild(TTree child, bool isUpdatePath, bool isSort = false)
        {
            // The child is not taken out of a previous parent's Children, so a move needs that
            // removal done separately.
            child.Parent = (TTree)this;
            Children.Add(child);

            if (isUpdatePath)
            {
                // A parent at "/A/" and a child named "B" give "/A/B/"; only the child's own path
                // changes, while its descendants keep theirs.
                child.FullPath = FullPath + child.Name + "/";
                if (child.Item != null)
                {
                    // A folder's item stores its own path while a data item stores its parent's;
                    // the write raises Edited, so an item-backed child comes out edited.
                    child.DispFolder = child.IsFolder ? child.FullPath : FullPath;
                }
            }

            if (isSort)
            {
                SortChild();
            }
        }

        /// <summary>
        /// 子要素をフォルダ、データの順に名称で並び替える
        /// </summary>
        public void SortChild()
        {
            // Ordinal comparison sorts by code point, so "B" comes before "a".
            var sorted = Children.OrderBy(o => o.IsFolder ? 0 : 1).ThenBy(o => o.Name, StringComparer.Ordinal).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                // Moving items into place one index at a time keeps the same instances and raises
                // Move notifications; after step i, positions 0 to i already match the sorted
                // order.
                Children.Move(Children.IndexOf(sorted[i]), i);
            }
        }

        /// <summary>
        /// 指定の要素の値を全てコピーする（ツリー上の位置はコピーしない）
        /// </summary>
        public virtual void Copy(TTree other)
        {
            IsSyanai = other.IsSyanai;
            IsFolder = other.IsFolder;
            // The item is copied through CopyItem, giving this node its own data model, and the
            // setter subscribes to the copy's Edited event.
            Item = other.Item == null ? null : (TItem)other.Item.CopyItem();
            // Backing fields are written directly so the name and batch setters cannot mark the
            // node edited while copying; Parent and Children are left as they are.
            _name = other.Name;
            ValidateName();
            FullPath = other.FullPath;
            _localImageFile = other.LocalImageFile;
            ServerEdaNo = other.ServerEdaNo;
            LocalEdaNo = other.LocalEdaNo;
            _isBatchChangeOpenDate = other.IsBatchChangeOpenDate;
            _batchChangeOpenDate = other.BatchChangeOpenDate;
            _isBatchChangeOpenDateSubFolder = other.IsBatchChangeOpenDateSubFolder;
            _isBatchChangeExpirationDate = other.IsBatchChangeExpirationDate;
            _batchChangeExpirationDate = other.BatchChangeExpirationDate;
            _isBatchChangeExpirationDateSubFolder = other.IsBatchChangeExpirationDateSubFolder;
            IsNewItem = other.IsNewItem;
            IsMoveItem = other.IsMoveItem;
            // IsEdited is taken last and through its setter, so it ends up equal to the source's
            // flag.
            IsEdited = other.IsEdited;
            // One all-properties notification covers the fields that were written without
            // notifying.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// 編集情報をクリアして未編集の状態に戻す
        /// </summary>
        public virtual void ClearEditInfo()
        {
            // Item, Name and FullPath stay as they are; only the edit bookkeeping returns to its
            // constructed values.
            _localImageFile = null;
            ServerEdaNo = -1;
            LocalEdaNo = 0;
            _isBatchChangeOpenDate = false;
            _batchChangeOpenDate = null;
            _isBatchChangeOpenDateSubFolder = false;
            _isBatchChangeExpirationDate = false;
            _batchChangeExpirationDate = null;
            _isBatchChangeExpirationDateSubFolder = false;
            IsNewItem = false;
            IsMoveItem = false;
            IsEdited = false;
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// この要素の複製を作成する（編集内容の記録用）
        /// </summary>
        internal abstract TTree CopyNode();

        /// <summary>
        /// 新規作成するデータを返す
        /// </summary>
        protected static TModel NewData<TModel>(DpUserInfo user, string id = null) where TModel : IndexItem, new()
        {
            // An absent id becomes empty, which marks a folder row; EntryDepart takes the user's
            // code, so a user with a non-empty code passes the division check in IsEditableUser.
            return new TModel()
            {
                Id = id ?? string.Empty,
                EntryDepart = user.GetNinsiki(),
                EntryDate = DateTime.Now,
                UpDate = DateTime.Now,
            };
        }

        /// <summary> 実行する一括変更があるか（チェックされ、日付が入力されている） </summary>
        protected virtual bool IsBatchChangePending
        {
            // A checked box without a date is not pending, and the subfolder flags alone never
            // are.
            get { return (IsBatchChangeOpenDate && BatchChangeOpenDate.HasValue) || (IsBatchChangeExpirationDate && BatchChangeExpirationDate.HasValue); }
        }

        /// <summary>
        /// 一括変更の項目を設定し、実行する一括変更がある場合は編集済みにする
        /// </summary>
        protected void SetBatchProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The node is marked only when the value changed and a change is pending afterwards,
            // and nothing here clears IsEdited: checking the open-date box with no date marks
            // nothing, and entering the date then marks it.
            if (SetProperty(ref field, value, propertyName) && IsBatchChangePending)
            {
                IsEdited = true;
            }
        }

        /// <summary>
        /// フォルダ名の入力チェック（空または「/」を含む場合はエラー）
        /// </summary>
        private void ValidateName()
        {
            // Data nodes always clear the error; a folder named "" or "A/B" gets the invalid-name
            // message.
            bool isError = IsFolder && (string.IsNullOrEmpty(_name) || _name.Contains("/"));
            SetError(nameof(Name), isError ? Resources.ERROR_MSG_INVALID_FOLDER_NAME : null);
        }

        /// <summary>
        /// データが編集された場合は編集済みにする
        /// </summary>
        private void OnItemEdited(object sender, EventArgs e)
        {
            // Any set of an edit-tracked item property lands here, whether or not the value
            // changed.
            IsEdited = true;
        }

        #endregion
    }

    /// <summary>
    /// お客様向けフォルダの一括変更を持つフォルダツリーの要素
    /// </summary>
    public abstract class PublicFolderTree<TTree, TItem> : FolderTree<TTree, TItem>
        where TTree : PublicFolderTree<TTree, TItem>
        where TItem : PublicItemVM
    {
        protected PublicFolderTree()
        {
        }

        protected PublicFolderTree(string name, bool isSyanai) : base(name, isSyanai)
        {
        }

        protected PublicFolderTree(TItem item, bool isSyanai) : base(item, isSyanai)
        {
        }

        /// <summary> お客様向けフォルダを一括変更するか </summary>
        private bool _isBatchChangeOutFolder;
        public bool IsBatchChangeOutFolder
        {
            get { return _isBatchChangeOutFolder; }
            set { SetBatchProperty(ref _isBatchChangeOutFolder, value); }
        }

        /// <summary> 一括変更するお客様向けフォルダ </summary>
        private string _batchChangeOutFolder;
        public string BatchChangeOutFolder
        {
            get { return _batchChangeOutFolder; }
            set { SetBatchProperty(ref _batchChangeOutFolder, value); }
        }

        protected override bool IsBatchChangePending
        {
            // Unlike the date changes, the customer folder box counts as pending on its own, even
            // with no folder entered.
            get { return base.IsBatchChangePending || IsBatchChangeOutFolder; }
        }

        public override void Copy(TTree other)
        {
            // These are written before base.Copy so that its closing all-properties notification
            // also covers them.
            _isBatchChangeOutFolder = other.IsBatchChangeOutFolder;
            _batchChangeOutFolder = other.BatchChangeOutFolder;
            base.Copy(other);
        }

        public override void ClearEditInfo()
        {
            // Cleared before base.ClearEditInfo for the same reason: its final notification then
            // covers these fields too.
            _isBatchChangeOutFolder = false;
            _batchChangeOutFolder = null;
            base.ClearEditInfo();
        }
    }
}
