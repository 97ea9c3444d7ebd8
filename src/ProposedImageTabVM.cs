/*
 * Backs a WPF tab that shows proposed image items from an index on a server as a folder tree, lets
 * the user add, edit, delete and move folders and items, and writes the changes back. Loading
 * builds two trees from the same item list, one placed by InFolder and one by OutFolder, and
 * SetDispTree binds the view to one of them. Pending work lives partly on tree nodes (IsEdited and
 * the batch-change fields) and partly in ProposedEditList. Saving locks the index, turns edited
 * nodes into edit records, reloads the index, replays the records onto the fresh tree, uploads the
 * index and images, unlocks and reloads again. Selection changes drive the detail panes through
 * ReflectProposedImageInfo and SetDispProposedImage, and the drag-and-drop handlers route moves
 * through MoveExecute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.Win32;

using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Controls;
using Lorvolin.LuminousPlanner.Controls.Helpers;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.ViewModels.Common;
using Lorvolin.LuminousPlanner.WebDAVUtil.Properties;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;
using Lorvolin.LuminousPlanner.Common.Service;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels
{
    /// <summary>
    /// 提案素材タブVM
    /// </summary>
    public class ProposedImageTabVM : ViewModelBase
    {
        #region クラス定数

        /// <summary>
        /// 表示情報選択タイプ
        /// </summary>
        public enum InfoViewType
        {
            /// <summary>
            /// ReflectProposedImageInfo picks the value: ImageList for a selected folder when
            /// IsDispInfo is false, FolderInfo for a selected folder when IsDispInfo is true, and
            /// ImageInfo when the selected node carries an image Id. DispProposedImageList also
            /// sets ImageList for search results.
            /// </summary>
            ImageList,  // 子要素表示
            ImageInfo,  // 素材情報表示
            FolderInfo, // フォルダ情報表示
        }

        /// <summary> トップフォルダ名の初期値 </summary>
        private string _topFolderName = Resources.DEFAULT_TOP_FOLDER_TEIAN;

        #endregion

        #region フィールド

        /// <summary>
        /// 管理サーバー上の提案素材インデックス
        /// </summary>
        private ProposedIndexVM _proposedIndex;

        /// <summary>
        /// 取得前の選択状態を保存する ツリー
        /// </summary>
        private ProposedTree _keepSelectTreeItem;

        /// <summary>
        /// 取得前の展開状態を保存する リスト
        /// </summary>
        private List<string> _keepExpandedList;

        /// <summary>
        /// ドラッグ開始時のポイント
        /// </summary>
        private Point _dragPoint;

        /// <summary>
        /// ドラッグのソース
        /// </summary>
        private object _dragSource;

        /// <summary>
        /// ドラッグ時プレビューを表示するウィンドウ
        /// </summary>
        private DragPreviewWindow _dragPreviewWindow;

        /// <summary>
        /// 最上位フォルダの編集を可能とするか
        /// </summary>
        private bool _isEditableTopFolder;

        #endregion

        #region プロパティ

        /// <summary> 社内向けツリーリスト </summary>
        private ObservableCollection<ProposedTree> _proposedTreeList;
        /// <summary>
        /// Tree whose folders come from each item's InFolder. UpdateFolderInfo and GetEditTreeItems
        /// scan all of its roots, while ReflectEditTreeItems, UpdateIndexFile and UploadImageFile
        /// work only on ProposedTreeList.First(). The setter raises no change notification; the
        /// view sees a rebuilt list through the DispProposedTreeList notification in SetDispTree.
        /// </summary>
        public ObservableCollection<ProposedTree> ProposedTreeList
        {
            get { return _proposedTreeList; }
            set
            {
                _proposedTreeList = value;
            }
        }

        /// <summary> お客様向けツリーリスト </summary>
        private ObservableCollection<ProposedTree> _proposedOutFolderTreeList;
        /// <summary>
        /// Tree built from the same items placed by OutFolder; items whose OutFolder is empty do
        /// not appear in it. While it is displayed, IsEditable and IsEditableAllSubItem return
        /// false and both add commands are disabled.
        /// </summary>
        public ObservableCollection<ProposedTree> ProposedOutFolderTreeList
        {
            get { return _proposedOutFolderTreeList; }
            set
            {
                _proposedOutFolderTreeList = value;
            }
        }

        /// <summary> 表示ツリーリスト </summary>
        private ObservableCollection<ProposedTree> _dispProposedTreeList;
        /// <summary>
        /// Holds the same collection instance as one of the two trees, not a copy.
        /// ExistsEditedItem, IsEnteredRequiredProperty, SearchTreeItem and the selection save and
        /// restore all walk this list, so they see whichever tree is on screen.
        /// </summary>
        public ObservableCollection<ProposedTree> DispProposedTreeList
        {
            get { return _dispProposedTreeList; }
            set
            {
                _dispProposedTreeList = value;
            }
        }

        /// <summary> 選択された提案素材ツリーアイテム </summary>
        private ProposedTree _selectedProposedTreeItem;
        public ProposedTree SelectedProposedTreeItem
        {
            get { return _selectedProposedTreeItem; }
            set
            {
                // Notifies before reflecting so bindings see the new item first.
                // ReflectProposedImageInfo is async void, so the pane switch and any image loading
                // it starts may finish after this setter returns. It does nothing while
                // MainUtilVM.Instance.IsSaving is true, which keeps the reloads inside SaveIndex
                // from redrawing the panes.
                _selectedProposedTreeItem = value;
                OnPropertyChanged(() => SelectedProposedTreeItem);
                ReflectProposedImageInfo();
            }
        }

        /// <summary> 表示情報選択タイプ </summary>
        private InfoViewType _dispInfoViewType;
        public InfoViewType DispInfoViewType
        {
            get { return _dispInfoViewType; }
            set
            {
                _dispInfoViewType = value;
                OnPropertyChanged(() => DispInfoViewType);
            }
        }

        /// <summary> 情報登録されている素材が存在しないか </summary>
        private bool _isNoDataProposedImageList = true;
        /// <summary>
        /// Starts true so the list pane shows its empty state before any search;
        /// SearchImageProposed sets it false and back to true when its result dictionary is empty.
        /// </summary>
        public bool IsNoDataProposedImageList
        {
            get { return _isNoDataProposedImageList; }
            set
            {
                _isNoDataProposedImageList = value;
                OnPropertyChanged(() => IsNoDataProposedImageList);
            }
        }

        /// <summary> 提案素材 下部詳細情報で選択されているアイテム </summary>
        private ProposedImageVM _selectedProposedImage;
        public ProposedImageVM SelectedProposedImage
        {
            get { return _selectedProposedImage; }
            set
            {
                _selectedProposedImage = value;
                OnPropertyChanged(() => SelectedProposedImage);
                // SetDispProposedImage loads the bitmap of SelectedProposedTreeItem but takes Id
                // and FileName from this value, so callers set the tree selection first, as
                // DispProposedImageInfo and DispProposedImageFolder do.
                SetDispProposedImage();
            }
        }

        /// <summary> 提案素材リスト </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _proposedPhotoList;
        /// <summary>
        /// Keyed by item Id; each tuple holds the loaded bitmap (null when the item has neither a
        /// server path nor a local file), the display file name, and whether the bitmap is
        /// non-null. SearchImageProposed replaces the whole dictionary, so the view gets one
        /// notification per search.
        /// </summary>
        public Dictionary<string, Tuple<BitmapImage, string, bool>> ProposedPhotoList
        {
            get { return _proposedPhotoList; }
            set
            {
                _proposedPhotoList = value;
                OnPropertyChanged(() => ProposedPhotoList);
            }
        }

        /// <summary> 画像表示欄の素材 </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _dispProposedImage = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
        /// <summary>
        /// Holds at most one entry, for the selected item; SetDispProposedImage sets it to null
        /// when no bitmap can be produced.
        /// </summary>
        public Dictionary<string, Tuple<BitmapImage, string, bool>> DispProposedImage
        {
            get { return _dispProposedImage; }
            set
            {
                _dispProposedImage = value;
                OnPropertyChanged(() => DispProposedImage);
            }
        }

        /// <summary> 画像表示欄の編集可能な素材 </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _dispEditProposedImage = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
        public Dictionary<string, Tuple<BitmapImage, string, bool>> DispEditProposedImage
        {
            get { return _dispEditProposedImage; }
            set
            {
                _dispEditProposedImage = value;
                OnPropertyChanged(() => DispEditProposedImage);
            }
        }

        /// <summary> 検索 ファイル名 </summary>
        private string _searchProposedImageFileName;
        public string SearchProposedImageFileName
        {
            get { return _searchProposedImageFileName; }
            set
            {
                _searchProposedImageFileName = value;
                OnPropertyChanged(() => SearchProposedImageFileName);
            }
        }

        /// <summary> 検索 ID </summary>
        private string _searchProposedImageID;
        public string SearchProposedImageID
        {
            get { return _searchProposedImageID; }
            set
            {
                _searchProposedImageID = value;
                OnPropertyChanged(() => SearchProposedImageID);
            }
        }

        /// <summary> リストで選択されているアイテム </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _selectedProposedListItem = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
        public IList SelectedProposedListItem
        {
            get
            {
                // Returns a new List of the dictionary's KeyValuePair entries on every read, so
                // callers such as SelectFileCommand iterate a snapshot rather than the live
                // dictionary.
                return _selectedProposedListItem.ToList();
            }
            set
            {
                _selectedProposedListItem.Clear();

                // The foreach casts each element of the incoming list to the KeyValuePair type, so
                // a list of any other element type throws InvalidCastException. Dictionary.Add
                // throws ArgumentException on a repeated key, leaving the entries added before it
                // in place.
                foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> item in value)
                {
                    _selectedProposedListItem.Add(item.Key, item.Value);
                }

                OnPropertyChanged(() => SelectedProposedListItem);
            }
        }

        /// <summary> 画像の表示サイズ </summary>
        private int _imageScale;
        public int ImageScale
        {
            get { return _imageScale; }
            set
            {
                _imageScale = value;
                OnPropertyChanged(() => ImageScale);
            }
        }

        /// <summary> 編集項目が存在しているか </summary>
        public bool IsEditing
        {
            get
            {
                // True when the displayed tree has an edited node or batch-change values, or
                // ProposedEditList holds a Delete or Move record. Most CanExecute predicates read
                // this: Save and Cancel need it true, while Add, Delete, Download and Close need
                // it false.
                if(ExistsEditedItem())
                {
                    return true;
                }

                if (ExistsDeletedItem() || ExistsMovedItem())
                {
                    return true;
                }

                return false;

            }
        }

        /// <summary> 編集可能な項目となっているか </summary>
        public bool IsEditable
        {
            get
            {
                // SelectedProposedTreeItem is typed ProposedTree, so overload resolution picks the
                // ProposedTree overload of CheckEditableItem here, not the object overload used
                // for UI elements.
                if (! CheckEditableItem(SelectedProposedTreeItem))
                {
                    // 編集できない項目を選択している
                    return false;
                }

                // Only a moved folder blocks field editing here, whereas IsEditableAllSubItem is
                // blocked by any move; a moved item can still have its own fields edited.
                if (ExistsDeletedItem() || ExistsMovedFolderItem())
                {
                    // フォルダが移動・削除されているので編集不可
                    return false;
                }

                // お客様向けツリー表示中は編集できない
                if (IsDispPreviewOutFolder)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary> 編集可能なサブアイテムを含む項目となっているか </summary>
        public bool IsEditableAllSubItem
        {
            get
            {
                // Same checks as IsEditable, but every node under the selection must be editable
                // by the user, and any Move record disables it, not only a folder move.
                // DeleteItemCommand uses this, so deleting a folder requires rights over its whole
                // subtree.
                if (!CheckEditableItem(SelectedProposedTreeItem, true))
                {
                    // 編集できない項目を選択している
                    return false;
                }

                if (ExistsDeletedItem() || ExistsMovedItem())
                {
                    // フォルダが移動・削除されているので編集不可
                    return false;
                }

                // お客様向けツリー表示中は編集できない
                if(IsDispPreviewOutFolder)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary> 必須プロパティを全て入力しているか </summary>
        public bool IsEnteredRequiredProperty
        {
            // Checks only edited nodes of the displayed tree. Edited items need a file name, a
            // server path, and an out folder when public; then every edited node, folders
            // included, must be free of validation errors. GetTreeItems is lazy, so each Any below
            // walks the whole tree again.
            get
            {
                // 編集した素材に限る
                IEnumerable<ProposedTree> images = GetTreeItems(DispProposedTreeList).Where(o => ! o.IsFolder && o.IsEdited);

                // ファイル名を入力していない
                if (images.Where(o => String.IsNullOrEmpty(o.ProposedImage.FileName)).Any())
                {
                    return false;
                }

                // サーバーパスを入力していない
                if (images.Where(o => String.IsNullOrEmpty(o.ProposedImage.ServerPath)).Any())
                {
                    return false;
                }

                // 公開 = ON かつ お客様向けフォルダ = NULL
                if (images.Where(o => o.ProposedImage.IsPublic && String.IsNullOrEmpty(o.ProposedImage.OutFolder)).Any())
                {
                    return false;
                }

                // 編集した項目に限る
                IEnumerable<ProposedTree> editImages = GetTreeItems(DispProposedTreeList).Where(o => o.IsEdited);

                // エラーがある
                if (editImages.Where(x => x.HasErrors || x.ProposedImage.HasErrors).Any())
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary> 何らかのフォルダを選択しているか </summary>
        public bool IsFolderSelected
        {
            get
            {
                return SelectedProposedTreeItem != null && SelectedProposedTreeItem.IsFolder;
            }
        }

        /// <summary>検索メッセージ表示か</summary>
        private bool _isDispInfo = true;
        public bool IsDispInfo
        {
            get { return _isDispInfo; }
            set
            {
                _isDispInfo = value;
                OnPropertyChanged(() => IsDispInfo);
                // Re-runs the pane selection so a selected folder switches at once between its
                // folder information and the list of its direct child items.
                ReflectProposedImageInfo();
            }
        }

        /// <summary> 社内/お客様向けツリーと切り替える </summary>
        private bool _isDispPreviewOutFolder;
        public bool IsDispPreviewOutFolder
        {
            get { return _isDispPreviewOutFolder; }
            set
            {
                _isDispPreviewOutFolder = value;
                OnPropertyChanged(() => IsDispPreviewOutFolder);
                // Only the displayed list changes; SelectedProposedTreeItem is left as it is and
                // may still point at a node of the tree no longer shown.
                SetDispTree();
            }
        }

        /// <summary> 提案素材編集内容保持リスト </summary>
        private List<ProposedEdit> _proposedEditList;
        public List<ProposedEdit> ProposedEditList
        {
            get
            {
                // Created lazily, so assigning null, as SaveIndex and CancelIndex do, works as a
                // reset: the next read yields a fresh empty list.
                if (_proposedEditList == null)
                {
                    _proposedEditList = new List<ProposedEdit>();
                }
                return _proposedEditList;
            }
            set
            {
                _proposedEditList = value;
            }
        }

        /// <summary>
        /// 保存結果として表示するメッセージ
        /// </summary>
        public string Message { get; set; }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ProposedImageTabVM()
        { 
        }

        #endregion

        #region コマンドプロパティ

        /// <summary> 検索コマンド </summary>
        private UICommand _searchProposedImageCommand;
        public UICommand SearchProposedImageCommand
        {
            get
            {
                if (_searchProposedImageCommand == null)
                {
                    // Always executable; SearchProposedImageList is async void, so the command
                    // returns before the search and its image loading finish.
                    _searchProposedImageCommand = new UICommand(
                        LuminousPlanner.Properties.Resources.PROJECT_TREE_ADD,
                        (o) =>
                        {
                            SearchProposedImageList();
                        },
                        (o) => true
                    );
                }
                return _searchProposedImageCommand;
            }
        }

        /// <summary> ファイル選択コマンド </summary>
        private UICommand _selectFileCommand;
        public UICommand SelectFileCommand
        {
            get
            {
                if (_selectFileCommand == null)
                {
                    _selectFileCommand = new UICommand(
                        LuminousPlanner.Properties.Resources.MENU_OUTPUT_MENU_ALIGNMENT,
                        (o) =>
                        {
                            // 一度で選択したアイテムがなくなるのを防ぐ
                            List<KeyValuePair<string, Tuple<BitmapImage, string, bool>>> selectItems = new List<KeyValuePair<string, Tuple<BitmapImage, string, bool>>>();
                            foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> item in SelectedProposedListItem)
                            {
                                selectItems.Add(item);
                            }

                            // 一つ選択で複数アイテムが存在する場合に最後のアイテムが選択されるよう
                            foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> item in selectItems)
                            {
                                // SearchTreeItem looks only under the first root of the displayed
                                // tree and returns null for an unknown Id, which clears the
                                // selection. Every assignment runs the full setter, so each item
                                // triggers ReflectProposedImageInfo in turn.
                                SelectedProposedTreeItem = SearchTreeItem(item.Key);
                            }
                        },
                        (o) => true
                    );
                }
                return _selectFileCommand;
            }
        }

        /// <summary> フォルダ追加コマンド </summary>
        private UICommand _addFolderCommand;
        public UICommand AddFolderCommand
        {
            get
            {
                if (_addFolderCommand == null)
                {
                    // Enabled only on the InFolder tree, with nothing pending and a folder
                    // selected. AddNewFolder marks the new node IsEdited, which turns IsEditing
                    // true, so both add commands stay disabled until the next save or cancel: one
                    // new node per cycle.
                    _addFolderCommand = new UICommand(
                        Resources.LBL_CREATE_FOLDER,
                        (o) =>
                        {
                            AddNewFolder();
                        },
                        (o) => !IsDispPreviewOutFolder && ! IsEditing && IsFolderSelected
                    );
                }
                return _addFolderCommand;
            }
        }

        /// <summary> 提案データ追加コマンド </summary>
        private UICommand _addProposedCommand;
        public UICommand AddProposedCommand
        {
            get
            {
                if (_addProposedCommand == null)
                {
                    // Same enablement as AddFolderCommand; after one new item, ExistsEditedItem
                    // turns IsEditing true and blocks further additions until save or cancel.
                    _addProposedCommand = new UICommand(
                        Resources.LBL_CREATE_DATA,
                        (o) =>
                        {
                            AddNewProposed();
                        },
                        (o) => !IsDispPreviewOutFolder && ! IsEditing && IsFolderSelected
                    );
                }
                return _addProposedCommand;
            }
        }

        /// <summary> アイテム削除コマンド </summary>
        private UICommand _deleteItemCommand;
        public UICommand DeleteItemCommand
        {
            get
            {
                if (_deleteItemCommand == null)
                {
                    // Needs no pending edits and delete rights over the whole selected subtree.
                    // After the delete, ExistsDeletedItem keeps IsEditing true, so Add, Delete,
                    // Download and Close stay disabled until Save or Cancel.
                    _deleteItemCommand = new UICommand(
                        Resources.LBL_DELETE,
                        (o) =>
                        {
                            DeleteItemExecute(SelectedProposedTreeItem);
                        },
                        (o) => !IsEditing && IsEditableAllSubItem
                    );
                }
                return _deleteItemCommand;
            }
        }

        /// <summary> 保存コマンド </summary>
        private UICommand _saveCommand;
        public UICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Requires pending edits and every edited item's required fields, so a new
                    // item cannot be saved until its file name, server path and, when public, its
                    // out folder are set.
                    _saveCommand = new UICommand(
                        Resources.LBL_SAVE,
                        async (o) =>
                        {
                            await SaveIndexExecute();
                        },
                        (o) => IsEditing && IsEnteredRequiredProperty
                    );
                }
                return _saveCommand;
            }
        }

        /// <summary> キャンセルコマンド </summary>
        private UICommand _cancelCommand;
        public UICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // Enabled whenever something is pending; CancelIndex discards local changes by
                    // rebuilding both trees from the server index.
                    _cancelCommand = new UICommand(
                        Resources.LBL_CANCEL,
                        async (o) =>
                        {
                            await CancelIndex();
                        },
                        (o) => IsEditing
                    );
                }
                return _cancelCommand;
            }
        }

        /// <summary> 画像登録コマンド </summary>
        private UICommand _imageRegistCommand;
        public UICommand ImageRegistCommand
        {
            get
            {
                if (_imageRegistCommand == null)
                {
                    _imageRegistCommand = new UICommand(
                        Resources.LBL_IMAGE_REGIST,
                        (o) =>
                        {
                            ImageRegistExecute();
                        },
                        (o) => true
                    );
                }
                return _imageRegistCommand;
            }
        }

        /// <summary> データダウンロードコマンド </summary>
        private UICommand _downloadCommand;
        public UICommand DownloadCommand
        {
            get
            {
                if (_downloadCommand == null)
                {
                    // Disabled while anything is pending; DownloadExecute fetches the server copy
                    // named by SelectedProposedImage.ServerPath.
                    _downloadCommand = new UICommand(
                        Resources.LBL_DOWNLOAD_IMAGE,
                        (o) =>
                        {
                            DownloadExecute();
                        },
                        (o) => !IsEditing
                    );
                }
                return _downloadCommand;
            }
        }

        /// <summary> 閉じるコマンド </summary>
        private UICommand _closeCommand;
        public UICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    // Closes the application's main window rather than only this tab, and is
                    // disabled while edits are pending so they cannot be left unsaved through this
                    // command.
                    _closeCommand = new UICommand(
                        Resources.LBL_CLOSE,
                        (o) =>
                        {
                            Logger.GetLogger().Info("提案素材：閉じるコマンド開始");
                            Application.Current.MainWindow.Close();
                            Logger.GetLogger().Info("提案素材：閉じるコマンド終了");
                        },
                        (o) => !IsEditing
                    );
                }
                return _closeCommand;
            }
        }

        #endregion

        #region メソッド

        /// <summary> タブ切り替え時の処理
        /// </summary>
        public async void Selected()
        {
            // Loads the index only on the first activation; afterwards _proposedIndex stays set
            // and the existing trees are shown again. As an async void method, its callers cannot
            // await the load.
            if (_proposedIndex == null)
            {
                await GetProposedImageIndex();
            }
        }

        /// <summary>
        /// フォルダ追加コマンドの実装
        /// </summary>
        public void AddNewFolder()
        {
            Logger.GetLogger().Info("提案素材：フォルダ作成コマンド開始");
            // The new folder is attached under the current selection, which AddFolderCommand
            // requires to be a folder. It is marked IsEdited so IsEditing turns true and
            // GetEditTreeItems picks it up at save time.
            ProposedTree addFolder = new ProposedTree(Resources.LBL_NEW_FOLDER, MainUtilVM.Instance.DpUserInfo, true);
            SelectedProposedTreeItem.AddChild(addFolder, true, true);
            addFolder.IsEdited = true;
            // Switching IsDispInfo on first means that when the selection moves to the new folder,
            // ReflectProposedImageInfo shows its folder information instead of an empty child
            // list.
            IsDispInfo = true;
            SelectedProposedTreeItem = addFolder;
            Logger.GetLogger().InfoFormat("提案素材：フォルダ作成コマンド終了：{0}", addFolder.Name);
        }

        /// <summary>
        /// 提案データ追加コマンドの実装
        /// </summary>
        public void AddNewProposed()
        {
            Logger.GetLogger().Info("提案素材：データ作成コマンド開始");
            // The Id from NewID is provisional: ReflectEditTreeItems draws a fresh one from the
            // reloaded index at save time and rebuilds the server path to match.
            ProposedTree addProposed = new ProposedTree(MainUtilVM.Instance.DpUserInfo, NewID(), true);
            addProposed.Name = Resources.LBL_NEW_IMAGE;
            SelectedProposedTreeItem.AddChild(addProposed, true, true);
            addProposed.IsEdited = true;
            // Selects by looking the new Id up in the displayed tree instead of using addProposed
            // directly. The add command is disabled while the OutFolder tree is shown, so the
            // displayed tree is the one the node was added to.
            SelectedProposedTreeItem = SearchTreeItem(addProposed.ProposedImage.Id);
            Logger.GetLogger().InfoFormat("提案素材：データ作コマンド成終了：{0}", addProposed.Name);
        }

        /// <summary>
        /// 保存コマンドの実装
        /// </summary>
        public async Task<bool> SaveIndexExecute()
        {
            Logger.GetLogger().Info("提案素材：保存コマンド開始");

            // 時間を計測
            Stopwatch sw = Stopwatch.StartNew();

            // Cleared so that only text set during this save is shown. ReflectEditTreeItems fills
            // it only while it is null, so it ends up describing the first applied change.
            Message = null;

            // The try/finally below ends global busy even when SaveIndex throws.
            DefaultBusyIndicatorVM busyIndicator = new DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = false,
            };

            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;

            // ビジー状態開始
            MainUtilVM.Instance.BeginGlobalBusy();

            bool result;
            try
            {
                result = await SaveIndex();
            }
            finally
            {
                // ビジー状態終了
                MainUtilVM.Instance.EndGlobalBusy();
            }

            sw.Stop();

            // Message stays null when nothing was applied or when SaveIndex cleared it after a
            // failure, so no result box appears in those cases.
            if (Message != null)
            {
                MainUtilVM.Instance.ShowMessageBox(Message, null);
            }

            Logger.GetLogger().InfoFormat("提案素材：保存コマンド終了：{0}", Message);

            return result;
        }

        /// <summary>
        /// 管理サーバー上の提案素材インデックスを保存する
        /// </summary>
        public async Task<bool> SaveIndex()
        {
            // Works in a fixed order: lock, collect local changes, reload, replay, upload, unlock,
            // reload. Local changes must be turned into records in ProposedEditList before the
            // first reload, because the reload rebuilds both trees and discards the edited node
            // instances. IsSaving stays true through both reloads, which makes
            // ReflectProposedImageInfo return at once when RestoreSelectedState reassigns the
            // selection.
            try
            {
                // 保存出来たか
                bool isSuccess = false;

                // 保存中フラグをON
                MainUtilVM.Instance.IsSaving = true;

                // インデックスファイルをロック
                if (! await _proposedIndex.LockIndex())
                {
                    // A failed lock returns false at once; the finally block still clears IsSaving
                    // and calls UnlockIndex.
                    MessageBox.Show(_proposedIndex.Message);
                    return false;
                }

                // フォルダの変更情報を更新する
                UpdateFolderInfo();

                // 編集済みのアイテム一覧情報を更新する
                GetEditTreeItems();

                // 入力された編集情報をチェックするため最新のインデックスファイルを再取得する
                bool result = await ReloadProposedImageIndex(isSaveState: true);

                // 編集情報を更新したインデックスファイルを作成する
                if (ReflectEditTreeItems())
                {
                    // 最新のインデックスファイルをバックアップし 自身のマシン上のインデックスファイルをアップロードして置き換える
                    result = await UpdateIndexFile(ProposedTreeList.First());

                    // Images are uploaded only after the index has been backed up, replaced and
                    // uploaded. UploadImageFile walks the replayed tree, onto which the Update
                    // replay copied each node's LocalImageFile.
                    if (result)
                    {
                        // 画像ファイルをアップロードする
                        result = await UploadImageFile(ProposedTreeList.First());
                    }

                    // 失敗時は結果メッセージを表示しない
                    isSuccess = result;
                    // On failure the result text is dropped, so SaveIndexExecute shows no result
                    // box.
                    if(!isSuccess)
                    {
                        Message = null;
                    }
                }
                else
                {
                    // A missing target during replay stops without uploading anything; the partly
                    // changed tree is discarded by the reload below.
                    MessageBox.Show(Resources.ERROR_MSG_FAILED_REFLECT_EDITING_CONTENT);
                    Message = null;
                }

                // インデックスファイルをアンロック
                if (!await _proposedIndex.UnlockIndex())
                {
                    // An unlock failure is only reported; the method continues, and the finally
                    // block calls UnlockIndex again.
                    MessageBox.Show(_proposedIndex.Message);
                }

                // 再編集の可能性のため再取得しておく
                result = await ReloadProposedImageIndex(isSaveState: false);

                // 編集中フラグをOFF
                MainUtilVM.Instance.IsEditing = false;
                // From here on all pending work is dropped whatever the outcome: the reload has
                // rebuilt the trees from the server and the edit list is reset, so edits that
                // failed to save are not kept.
                ProposedEditList = null;

                // Asks WPF to re-query every command's CanExecute, because IsEditing and the
                // related properties are computed and raise no change notification of their own.
                CommandManager.InvalidateRequerySuggested();

                // 保存中フラグをOFF
                MainUtilVM.Instance.IsSaving = false;


                // 保存後に選択項目をリフレッシュする
                if (SelectedProposedTreeItem != null && ! SelectedProposedTreeItem.IsFolder)
                {
                    await GetBitmapImageTreeItem(SelectedProposedTreeItem);
                }
                // IsSaving was cleared just above, so this call runs in full and refreshes the
                // panes for the restored selection.
                ReflectProposedImageInfo();

                return isSuccess;
            }
            finally
            {
                // Runs on every exit, including the early return after a failed lock and any
                // exception, so IsSaving does not stay set after this method ends.
                MainUtilVM.Instance.IsSaving = false;
                await _proposedIndex.UnlockIndex();
            }
        }

        /// <summary>
        /// ローカルでの編集を破棄する
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CancelIndex()
        {
            // Reloading with state saved keeps the selected node and expanded folders across the
            // rebuild. The rebuilt trees carry no local changes and the edit list is reset. The
            // method reports true regardless of what the reload did.
            Logger.GetLogger().Info("提案素材：キャンセルコマンド開始");

            // 再取得しておく
            await ReloadProposedImageIndex(true);

            // 編集中フラグをOFF
            MainUtilVM.Instance.IsEditing = false;
            ProposedEditList = null;

            CommandManager.InvalidateRequerySuggested();
            ReflectProposedImageInfo();

            Logger.GetLogger().Info("提案素材：キャンセルコマンド終了");
            return true;
        }

        /// <summary>
        /// 画像登録コマンドの実装
        /// </summary>
        public void ImageRegistExecute()
        {
            Logger.GetLogger().Info("提案素材：画像登録コマンド開始");

            // Lets the user pick one image file, starting in the user's Documents folder, with the
            // shared image file filter.
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            ofd.Filter = LuminousPlanner.Properties.Resources.IMAGE_FILE_FILTER;
            ofd.FilterIndex = 1;
            ofd.CheckPathExists = true;
            ofd.Multiselect = false;

            if (!(bool)ofd.ShowDialog())
            {
                // 何もしない
                return;
            }

            FileInfo fileInfo = new FileInfo(ofd.FileName);
            // Rejects files larger than 1024 × 1024 = 1,048,576 bytes; a file of exactly that size
            // is accepted.
            if (fileInfo.Length > 1024 * 1024)
            {
                MessageBox.Show(string.Format("{0}", Resources.ERROR_MSG_OVER_FILE_SIZE));
                return;
            }
            // Copies the file into the local working folder and points the selected node at it.
            RegistImageFile(ofd.FileName, SelectedProposedTreeItem);

            // For an item, this reassigns SelectedProposedImage, whose setter runs
            // SetDispProposedImage. GetBitmapImageTreeItem then prefers the new local file over
            // the server copy, so the preview shows the registered image.
            ReflectProposedImageInfo();
            Logger.GetLogger().Info("提案素材：画像登録コマンド終了");
        }

        /// <summary>
        /// アイテム削除コマンドの実装
        /// </summary>
        private void DeleteItemExecute(ProposedTree treeItem)
        {
            // The node leaves the on-screen tree at once, while the server copy is only removed at
            // save time, when ReflectEditTreeItems replays the Delete record against the reloaded
            // tree.
            Logger.GetLogger().InfoFormat("提案素材：削除コマンド実行開始：{0}", treeItem.Name);

            ProposedTree parentItem = treeItem.Parent;
            // A root has no parent, so it stays on screen. Its Delete record is still added, and
            // replaying it later fails at the parent check, which stops the save before uploading.
            if(parentItem != null)
            {
                parentItem.Children.Remove(treeItem);
            }

            ProposedEdit edit = new ProposedEdit();
            edit.SetDeleteData(treeItem);
            ProposedEditList.Add(edit);

            // IsEditable and IsEditableAllSubItem are computed and have no setters, so their
            // changes are announced by hand.
            MainUtilVM.Instance.IsEditing = true;
            OnPropertyChanged(() => IsEditable);
            OnPropertyChanged(() => IsEditableAllSubItem);

            Logger.GetLogger().Info("提案素材：削除コマンド実行終了");
        }

        /// <summary>
        /// ドラッグドロップ（移動）実行処理
        /// </summary>
        /// <param name="dragItem">ドラッグされたアイテム</param>
        /// <param name="dropItem">ドロップ先のアイテム</param>
        private void MoveExecute(ProposedTree dragItem, ProposedTree dropItem)
        {
            // 自分自身にドロップしている場合は処理しない
            if (dragItem.Parent == dropItem || dragItem == dropItem)
            {
                return;
            }

            // The Move record is taken while dragItem.Parent still names the source folder, before
            // the node is detached below.
            ProposedEdit edit = new ProposedEdit();
            edit.SetMoveData(dragItem, dropItem);
            ProposedEditList.Add(edit);

            // 移動元のインスタンスを削除
            dragItem.Parent.Children.Remove(dragItem);

            // 移動先のインスタンスに追加
            dropItem.AddChild(dragItem, true, true);

            // 移動済みにマーク
            dragItem.IsMoveItem = true;
            // IsMoveItem stops UpdateFolderPath from adding a Rename record for this node at save.
            // IsEdited makes GetEditTreeItems also create an Update record for it.
            dragItem.IsEdited = true;

            // 展開する
            dropItem.IsExpanded = true;

            MainUtilVM.Instance.IsEditing = true;
            OnPropertyChanged(() => IsEditable);
            OnPropertyChanged(() => IsEditableAllSubItem);
        }

        /// <summary>
        /// 素材検索コマンドの実装
        /// </summary>
        private async void SearchProposedImageList()
        {
            // Searches the InFolder tree whatever tree is displayed, and considers only nodes with
            // an image Id whose OpenFlg is empty.
            Logger.GetLogger().InfoFormat("提案素材：検索コマンド実行開始：{0}/{1}", SearchProposedImageFileName, SearchProposedImageID);

            List<ProposedTree> imageList = GetTreeItems(ProposedTreeList).Where(o => o.ProposedImage != null && !String.IsNullOrEmpty(o.ProposedImage.Id)).ToList();

            List<ProposedTree> resultList = new List<ProposedTree>();

            // ファイル名で前方一致するもの
            if (! string.IsNullOrWhiteSpace(SearchProposedImageFileName))
            {
                // The file name test is a case-insensitive prefix match through ToLower on both
                // sides: search text ab matches AB_01.png but not xab.png.
                resultList = imageList.Where(o => string.IsNullOrEmpty(o.ProposedImage.OpenFlg) && o.ProposedImage.FileName.ToLower().StartsWith(SearchProposedImageFileName.ToLower())).ToList();
            }

            // ファイルIDで一致するもの
            if (!string.IsNullOrWhiteSpace(SearchProposedImageID))
            {
                // When the name search found something, the Id narrows those results; otherwise
                // the Id is matched against every item. So name zz with no hits plus Id X still
                // returns item X, while a name hit plus a different Id returns nothing.
                if (resultList.Count > 0)
                {
                    resultList = resultList.Where(o => string.IsNullOrEmpty(o.ProposedImage.OpenFlg) && o.ProposedImage.Id.ToLower() == SearchProposedImageID.ToLower()).ToList();
                }
                else
                {
                    resultList = imageList.Where(o => string.IsNullOrEmpty(o.ProposedImage.OpenFlg) && o.ProposedImage.Id.ToLower() == SearchProposedImageID.ToLower()).ToList();
                }
            }

            // Exactly one hit is loaded into the list and then selected, which switches the pane
            // to ImageInfo. Zero or several hits show the list view, so a search with both fields
            // blank shows the no-data state.
            if (resultList.Count == 1)
            {
                await SearchImageProposed(resultList);
                SelectedProposedTreeItem = resultList.First();
            }
            else
            {
                await DispProposedImageList(resultList);
            }

            Logger.GetLogger().Info("提案素材：検索コマンド実行終了");
        }

        /// <summary>
        /// 提案素材インデックスを取得する
        /// </summary>
        private async Task<bool> GetProposedImageIndex()
        {
            // 時間を計測
            Stopwatch sw = Stopwatch.StartNew();

            // Every call downloads the index again and rebuilds both trees with new node
            // instances, so references held to old nodes go stale; selection is therefore saved
            // and restored by path and Id. The ProposedIndexVM itself is created once and reused.
            DefaultBusyIndicatorVM busyIndicator = new DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = false,
            };

            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;

            // ビジー状態開始
            MainUtilVM.Instance.BeginGlobalBusy();

            try
            {
                if (_proposedIndex == null)
                {
                    _proposedIndex = new ProposedIndexVM(MainUtilVM.Instance.DpUserInfo);
                }
                // 管理サーバー上の提案素材インデックスを取得する
                await _proposedIndex.LoadIndex();

                // 提案素材インデックスのツリー形式を作成
                CreateProposedTreeList();
            }
            finally
            {
                // ビジー状態終了
                MainUtilVM.Instance.EndGlobalBusy();
            }

            sw.Stop();

            // The result is always true; the try/finally only guarantees that global busy ends.
            return true;
        }

        /// <summary>
        /// 表示対象アイテム一覧処理
        /// </summary>
        private async Task DispProposedImageList(List<ProposedTree> imageList)
        {
            // Switches the pane before loading so the list view appears while SearchImageProposed
            // fills ProposedPhotoList.
            DispInfoViewType = InfoViewType.ImageList;
            
            await SearchImageProposed(imageList);
        }

        /// <summary>
        /// 素材情報表示処理
        /// </summary>
        private void DispProposedImageInfo()
        {
            DispInfoViewType = InfoViewType.ImageInfo;
            // Assigning SelectedProposedImage runs SetDispProposedImage, which loads the preview
            // of the selected node.
            SelectedProposedImage = SelectedProposedTreeItem.ProposedImage;
        }

        /// <summary>
        /// フォルダ情報表示処理
        /// </summary>
        private void DispProposedImageFolder()
        {
            DispInfoViewType = InfoViewType.FolderInfo;
            // For a folder whose record has no server path and no local file, the preview lookup
            // returns null and DispProposedImage becomes null.
            SelectedProposedImage = SelectedProposedTreeItem.ProposedImage;
        }

        /// <summary>
        /// 入力項目の編集可能な権限と状態のチェックを行う
        /// </summary>
        private bool CheckEditableItem(object item, bool isCheckSubItem = false)
        {
            // Maps a UI element to its tree node. A tree item's DataContext is the node itself; a
            // list box item's DataContext is a result entry whose key is looked up with
            // SearchTreeItem. Any other element, including one that is not a FrameworkElement,
            // ends as null and is reported not editable.
            FrameworkElement itemControl = item as FrameworkElement;

            if (itemControl == null)
            {
                return false;
            }

            ProposedTree treeInfo = null;
            if (itemControl.DataContext is ProposedTree)
            {
                treeInfo = itemControl.DataContext as ProposedTree;
            }

            if (itemControl.DataContext is KeyValuePair<string, Tuple<BitmapImage, string, bool>>)
            {
                // 素材一覧の場合
                KeyValuePair<string, Tuple<BitmapImage, string, bool>> imageInfo = (KeyValuePair<string, Tuple<BitmapImage, string, bool>>)itemControl.DataContext;
                treeInfo = SearchTreeItem(imageInfo.Key);
            }

            return CheckEditableItem(treeInfo, isCheckSubItem);
        }
        private bool CheckEditableItem(ProposedTree treeItem, bool isCheckSubItem = false)
        {
            // A node without a ProposedImage is not editable. Folders built by
            // CreateProposedTreeList get a placeholder record, so they pass this first check.
            if (treeItem == null || treeItem.ProposedImage == null)
            {
                return false;
            }

            List<ProposedTree> treeItems = new List<ProposedTree>();

            // With isCheckSubItem, the node and every descendant must be IsEditableUser; otherwise
            // only a copy of the node itself is checked.
            if (isCheckSubItem)
            {
                // サブアイテムを含めて権限チェック
                treeItems.AddRange(
                    GetTreeItems(treeItem).ToList()
                );
            }
            else
            {
                treeItems.Add(new ProposedTree(treeItem, true));
            }

            foreach (ProposedTree item in treeItems)
            {
                if (! item.ProposedImage.IsEditableUser)
                {
                    return false;
                }
            }

            // 編集中の項目以外の場合 編集中の項目が存在すればFALSE
            if(treeItem.IsEdited == false && ExistsEditedItem())
            {
                // For example, after renaming folder A, A itself still passes, but any untouched
                // node reports false, so editing stays confined to nodes already being edited
                // until save or cancel.
                return false;
            }

            // 移動以外で編集中のフォルダが存在する場合は編集不可
            if (isCheckSubItem == true && ! ExistsMovedFolderItem() && ExistsEditedFolderItem())
            {
                // A folder edited in place, such as by a rename, blocks every subtree-wide action
                // like delete or drag start; a pending folder move does not trigger this rule.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 編集済みリスト内に項目が存在しているか
        /// </summary>
        /// <returns></returns>
        private bool ExistsEditedItem()
        {
            // The batch-change date flags count only when a date is set, while the out-folder flag
            // counts on its own. These are the same conditions under which BatchChangeExecute
            // applies them.
            if (DispProposedTreeList != null)
            {
                List<ProposedTree> items = GetTreeItems(DispProposedTreeList).ToList();

                if (items.Any(o => o.IsEdited))
                {
                    return true;
                }

                // 一括変更情報が存在しているかを調べる
                if(items.Any(o => (o.IsBatchChangeOpenDate && o.BatchChangeOpenDate.HasValue) || (o.IsBatchChangeExpirationDate && o.BatchChangeExpirationDate.HasValue) || o.IsBatchChangeOutFolder))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 編集済みリスト内にフォルダの項目が存在しているか
        /// </summary>
        /// <returns></returns>
        private bool ExistsEditedFolderItem()
        {
            if (DispProposedTreeList != null)
            {
                List<ProposedTree> items = GetTreeItems(DispProposedTreeList).ToList();

                if (items.Any(o => o.IsEdited && o.IsFolder))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 移動した項目が存在しているか
        /// </summary>
        /// <returns></returns>
        private bool ExistsMovedItem()
        {
            // In this class, Delete and Move records are added while the user edits, and the other
            // kinds only during SaveIndex, so between saves this list holds deletes and moves.
            return ProposedEditList.Any(o => o.Type == ProposedEdit.EditType.Move);
        }

        /// <summary>
        /// 移動したフォルダの項目が存在しているか
        /// </summary>
        /// <returns></returns>
        private bool ExistsMovedFolderItem()
        {
            return ProposedEditList.Any(o => o.Type == ProposedEdit.EditType.Move && o.IsFolder);
        }

        /// <summary>
        /// 削除した項目が存在しているか
        /// </summary>
        /// <returns></returns>
        private bool ExistsDeletedItem()
        {
            return ProposedEditList.Any(o => o.Type == ProposedEdit.EditType.Delete);
        }

        /// <summary>
        /// 素材情報を検索して表示する
        /// </summary>
        private async Task SearchImageProposed(List<ProposedTree> imageList)
        {
            // Images are fetched one after another, each awaited, while the progress bar counts
            // items. Value advances before the null check, so the bar still reaches Maximum when
            // the list holds null entries.
            DefaultBusyIndicatorVM busyIndicator = new DefaultBusyIndicatorVM()
            {
                CanCancel = false,                
                UseDefaultProgressBar = true,
            };

            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;

            // ビジー状態開始
            MainUtilVM.Instance.BeginGlobalBusy();
            try
            {
                busyIndicator.Maximum = imageList.Count();

                Dictionary<string, Tuple<BitmapImage, string, bool>> resultList = new Dictionary<string, Tuple<BitmapImage, string, bool>>();

                foreach (ProposedTree image in imageList)
                {
                    busyIndicator.Value++;

                    if (image == null)
                    {
                        continue;
                    }

                    // 添付ファイル情報を取得する
                    BitmapImage bitmapImage = await GetBitmapImageTreeItem(image);

                    // リスト情報(複数)を追加する
                    string id = image.ProposedImage.Id;
                    string fileName = image.ProposedImage.FileName;
                    // The flag is false only when GetBitmapImageTreeItem found neither a server
                    // path nor a local file; a missing server file still yields the placeholder
                    // image, so it counts as present.
                    bool existsAttachedFile = (bitmapImage != null);

                    Tuple<BitmapImage, string, bool> result = new Tuple<BitmapImage, string, bool>(bitmapImage, fileName, existsAttachedFile);

                    // 同じIDが登録されないようにする
                    if (!resultList.ContainsKey(id))
                    {
                        // A repeated Id keeps its first entry; later nodes with the same Id are
                        // left out of the list.
                        resultList.Add(id, result);
                    }
                    
                }

                ProposedPhotoList = resultList;
                IsNoDataProposedImageList = false;
                if (ProposedPhotoList.Count == 0)
                {
                    IsNoDataProposedImageList = true;
                }
            }
            finally
            {
                // ビジー状態終了
                MainUtilVM.Instance.EndGlobalBusy();
            }
        }

        /// <summary>
        /// ツリーアイテムから指定したIDの要素を取得する
        /// </summary>
        private ProposedTree SearchTreeItem(string id)
        {
            // Only the subtree under the first root of the displayed tree is searched, and the
            // first node with a matching Id wins. A null or empty Id, or no displayed tree,
            // returns null.
            if (DispProposedTreeList == null || String.IsNullOrEmpty(id))
            {
                return null;
            }

            return GetTreeItems(DispProposedTreeList.First()).Where(o => o.ProposedImage.Id == id).FirstOrDefault();
        }

        /// <summary>
        /// 指定の要素をツリーに展開する
        /// </summary>
        private void ExpandTreeItem(ProposedTree treeItem)
        {
            // Marks the node selected and expands every ancestor up to the root, so the selection
            // is visible even after a rebuild left its folders collapsed.
            treeItem.IsSelected = true;
            for (ProposedTree parentItem = treeItem.Parent; parentItem != null; parentItem = parentItem.Parent)
            {
                parentItem.IsExpanded = true;
            }
        }

        /// <summary>
        /// 選択状態の保存処理
        /// </summary>
        private void SaveSelectedState()
        {
            // 取得前の選択状態を保存する
            _keepSelectTreeItem = new ProposedTree(SelectedProposedTreeItem, true);
            // The copy of the selection is what RestoreSelectedState later reads Name, FullPath
            // and Id from, after the reload has thrown the original node away; expanded folders
            // are remembered by FullPath for the same reason.
            IEnumerable<ProposedTree> treeItems = GetTreeItems(DispProposedTreeList);
            _keepExpandedList = treeItems.Where(o => o.IsExpanded).Select(f => f.FullPath).ToList();
        }

        /// <summary>
        /// 選択状態の復元処理
        /// 状態の復元用ロジックが特殊なのはオブジェクトの再作成により保持できないインスタンスがあるため
        /// </summary>
        private void RestoreSelectedState()
        {
            // Folders are matched by Name and FullPath and items by Id in the rebuilt tree; with
            // no match the selection becomes null. ReloadProposedImageIndex calls this even when
            // it did not save state, so _keepSelectTreeItem must already hold a snapshot from an
            // earlier save.
            IEnumerable<ProposedTree> treeItems = GetTreeItems(DispProposedTreeList);
            ProposedTree selectItem = null;

            // ツリーを選択状態に戻す
            if (_keepSelectTreeItem.IsFolder)
            {
                // フォルダ
                selectItem = treeItems.Where(o => o.Name == _keepSelectTreeItem.Name && o.FullPath == _keepSelectTreeItem.FullPath).FirstOrDefault();
            }
            else
            {
                // ファイル
                selectItem = treeItems.Where(o => o.ProposedImage.Id == _keepSelectTreeItem.ProposedImage.Id).FirstOrDefault();
            }

            // During SaveIndex, IsSaving is true, so this assignment does not run
            // ReflectProposedImageInfo and the panes are refreshed at the end of the save; from
            // CancelIndex it runs in full.
            SelectedProposedTreeItem = selectItem;

            // ツリーを展開状態に戻す
            foreach (ProposedTree item in treeItems)
            {
                // A folder whose FullPath changed in this save matches no remembered path and
                // comes back collapsed, unless it is an ancestor of the selection, which
                // ReflectProposedImageInfo expands.
                if(_keepExpandedList.Contains(item.FullPath))
                {
                    item.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// ファイルのパスから表示対象にできる値を返す
        /// </summary>
        private BitmapImage GetBitmapImageFile(string filePath)
        {
            // OnLoad reads the whole file during EndInit and then closes it, so the local copy is
            // not held open and a later registration can overwrite it. Freeze makes the bitmap
            // immutable and usable from other threads.
            BitmapImage bmpImg = new BitmapImage();
            bmpImg.BeginInit();
            bmpImg.CacheOption = BitmapCacheOption.OnLoad;
            bmpImg.UriSource = new Uri(filePath);
            bmpImg.EndInit();
            bmpImg.Freeze();
            return bmpImg;
        }

        /// <summary>
        /// VA Cloud上ののファイルURLから表示対象にできる値を返す
        /// ※Cookieの経由が必要なため
        /// </summary>
        private async Task<BitmapImage> GetVACloudBitmapImageUrl(string url)
        {
            // The string from GetAsync is used directly as the image URI. A null result falls back
            // to a placeholder image built into the application, so a missing file does not
            // produce a null bitmap here.
            VACloudEx vaCloud = new VACloudEx();
            string file = await vaCloud.GetAsync(url);

            //無い場合はNoImage画像を入れる
            if (file == null)
            {
                file = "pack://application:,,,/WebDAVUtil;component/Resources/DpNoImage1.png";
            }
            BitmapImage bmpImg = new BitmapImage();
            bmpImg.BeginInit();
            bmpImg.CacheOption = BitmapCacheOption.OnLoad;
            bmpImg.UriSource = new Uri(file);
            bmpImg.EndInit();
            bmpImg.Freeze();
            return bmpImg;
        }

        /// <summary>
        /// VA Cloudへの画像アップロード
        /// </summary>
        private async Task<bool> UploadImageFile(ProposedTree treeItem)
        {
            // For each item with a local file: create each missing folder level, remove any
            // existing file at the target, then upload. This returns false when an upload fails.
            VACloudEx vaCloud = new VACloudEx();

            var items = GetTreeItems(treeItem).ToList().Where(o => !string.IsNullOrEmpty(o.LocalImageFile)).ToList();

            foreach(ProposedTree item in items)
            {
                string localFile = item.LocalImageFile;
                string url = ProposedIndexVM.TEIAN_PATH + item.ProposedImage.ServerPath;

                List<string> folders = item.ProposedImage.GetFolderLevel();
                string dir = ProposedIndexVM.TEIAN_PATH;

                // Each entry of GetFolderLevel is appended with a trailing slash, so entries a and
                // b check and create TEIAN_PATH + a/ and then TEIAN_PATH + a/b/, parents before
                // children.
                foreach (string folder in folders)
                {
                    dir += folder + "/";
                    if (! await vaCloud.Exists(dir))
                    {
                        await vaCloud.MkDir(dir);
                    }
                }

                // Existence checks and removal address the file through
                // ProposedIndexVM.TEIAN_PATH, while PutAsync below is given the
                // ProposedIndexVM.TEIAN form of the same server path.
                if (await vaCloud.Exists(url))
                {
                    await vaCloud.RemoveFile(url);
                }

                string itemPath = ProposedIndexVM.TEIAN + item.ProposedImage.ServerPath;

                // The first failed upload ends the loop; files already uploaded for earlier items
                // stay on the server even though SaveIndex then reports failure.
                if (!await vaCloud.PutAsync(itemPath, localFile))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 状態管理用のツリー情報から提案素材情報を表示する（指定の要素をツリーに展開しなおして表示を更新する）
        /// </summary>
        private async void ReflectProposedImageInfo()
        {
            // Returns at once while IsSaving is set, so the reloads and selection restores inside
            // SaveIndex don't trigger pane switches or image downloads.
            if (MainUtilVM.Instance.IsSaving)
            {
                return;
            }

            ProposedTree selectTreeItem = SelectedProposedTreeItem;

            if (selectTreeItem == null)
            {
                // 未選択
                return;
            }

            ExpandTreeItem(selectTreeItem);

            // A node without an image Id is treated as a folder. With IsDispInfo off it lists only
            // the direct children that carry an Id, not deeper descendants; with it on it shows
            // the folder's own record.
            if (selectTreeItem.ProposedImage == null || string.IsNullOrEmpty(selectTreeItem.ProposedImage.Id))
            {
                if (IsDispInfo == false)
                {
                    List<ProposedTree> imageList = new List<ProposedTree>();

                    // フォルダ選択時は直下の素材を一覧表示する
                    foreach (ProposedTree item in selectTreeItem.Children.Where(o => o.ProposedImage != null && !String.IsNullOrEmpty(o.ProposedImage.Id)))
                    {
                        imageList.Add(item);
                    }

                    await DispProposedImageList(imageList);
                }
                else
                {
                    // 情報表示はフォルダ表示
                    DispProposedImageFolder();
                }
            }
            else
            {
                // ファイル選択時は情報を表示する
                DispProposedImageInfo();
            }

            // 編集可否の判定を再実行
            OnPropertyChanged(() => IsEditable);
            // Because the method is async void, these notifications are raised only after any
            // awaited list load above completes, not when the caller's setter returns.
            OnPropertyChanged(() => IsEditableAllSubItem);
        }

        /// <summary>
        /// 選択されたツリーアイテムの画像を画像表示欄に設定する
        /// </summary>
        private async void SetDispProposedImage()
        {
            // Builds a one-entry dictionary for the preview pane from the bitmap of
            // SelectedProposedTreeItem and the Id and file name of SelectedProposedImage. The
            // early return on a null bitmap still passes through the finally that ends global
            // busy.
            DefaultBusyIndicatorVM busyIndicator = new DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = true,
            };

            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;

            // ビジー状態開始
            MainUtilVM.Instance.BeginGlobalBusy();
            
            try
            {
                Dictionary<string, Tuple<BitmapImage, string, bool>> resultList = new Dictionary<string, Tuple<BitmapImage, string, bool>>();

                // 添付ファイル情報を取得する
                BitmapImage bitmapImage = await GetBitmapImageTreeItem(SelectedProposedTreeItem);

                if (bitmapImage == null)
                {
                    DispProposedImage = null;
                    return;
                }

                // リスト情報(複数)を追加する
                string id = SelectedProposedImage.Id;
                string fileName = SelectedProposedImage.FileName;
                // The flag is true in every entry built here, because a null bitmap has already
                // returned above.
                bool existsAttachedFile = (bitmapImage != null);

                Tuple<BitmapImage, string, bool> result = new Tuple<BitmapImage, string, bool>(bitmapImage, fileName, existsAttachedFile);

                // 同じIDが登録されないようにする
                if (!resultList.ContainsKey(id))
                {
                    resultList.Add(id, result);
                }


                DispProposedImage = resultList;
            }
            finally
            {
                // ビジー状態終了
                MainUtilVM.Instance.EndGlobalBusy();
            }
        }

        /// <summary>
        /// ツリーアイテムからBitmapImageを取得する
        /// </summary>
        private async Task<BitmapImage> GetBitmapImageTreeItem(ProposedTree treeItem)
        {
            // A registered but not yet uploaded local file takes priority over the server copy. A
            // node with ServerPath set and an empty LocalImageFile is fetched through GetImageUrl;
            // the same node after ImageRegistExecute shows the local file; with neither path set
            // the result is null.
            if (treeItem.ProposedImage == null || string.IsNullOrEmpty(treeItem.ProposedImage.ServerPath))
            {
                if (String.IsNullOrEmpty(treeItem.LocalImageFile))
                {
                    // 表示可能データなし
                    return null;
                }
            }

            if (String.IsNullOrEmpty(treeItem.LocalImageFile))
            {
                string url = _proposedIndex.GetImageUrl(treeItem.ProposedImage);

                return await GetVACloudBitmapImageUrl(url);
            }
            else
            {
                return GetBitmapImageFile(treeItem.LocalImageFile);
            }
        }

        /// <summary>
        /// ファイルダウンロードコマンドの実装
        /// </summary>
        private async void DownloadExecute()
        {
            // Downloads the server file of SelectedProposedImage, not any local file registered
            // since the last save.
            Logger.GetLogger().InfoFormat("提案素材：ダウンロードコマンド実行開始：{0}", SelectedProposedImage.ServerPath);

            string url = SelectedProposedImage.ServerPath;

            // The suggested name combines the display file name's stem with the server file's
            // extension: FileName photo.jpg and a ServerPath ending in -2.png give photo.png.
            string fileName = Path.GetFileNameWithoutExtension(SelectedProposedImage.FileName) + Path.GetExtension(url);

            SaveFileDialog sfd = new SaveFileDialog();

            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            sfd.FileName = fileName;
            sfd.Filter = LuminousPlanner.Properties.Resources.IMAGE_FILE_FILTER;
            sfd.FilterIndex = 1;
            sfd.OverwritePrompt = true;
            sfd.CheckPathExists = true;

            if (!(bool) sfd.ShowDialog())
            {
                // 何もしない
                return;
            }

            // Busy state covers only the transfer, after the dialog has closed; the finally ends
            // it even when GetFile throws.
            DefaultBusyIndicatorVM busyIndicator = new DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = false,
            };

            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;

            // ビジー状態開始
            MainUtilVM.Instance.BeginGlobalBusy();
            try
            {
                VACloudEx vaCloud = new VACloudEx();
                string itemPath = ProposedIndexVM.TEIAN_PATH + url;
                // A false result shows an error box; the end log line is written either way.
                if (!await vaCloud.GetFile(itemPath, sfd.FileName))
                {
                    MessageBox.Show(Resources.ERROR_MSG_FAILED_DOWNLOAD);
                }
            }
            finally
            {
                // ビジー状態終了
                MainUtilVM.Instance.EndGlobalBusy();
            }

            Logger.GetLogger().InfoFormat("提案素材：ダウンロードコマンド実行終了：{0}", sfd.FileName);
        }

        /// <summary>
        /// フォルダ情報を更新する
        /// </summary>
        public void UpdateFolderInfo()
        {
            // 更新されたフォルダが複数存在することは想定していない
            ProposedTree folderItem = GetTreeItems(ProposedTreeList).Where(o => o.IsFolder && o.IsEdited).FirstOrDefault();

            // Only the first edited folder found in a depth-first walk of the InFolder tree is
            // processed. UpdateFolderPath recomputes the paths below it, marking nodes whose path
            // changed as edited and adding a Rename record, and BatchChangeExecute then copies its
            // batch values to the items under it.
            if (folderItem == null)
            {
                return;
            }

            // 子アイテムのフォルダ名を更新する
            UpdateFolderPath(folderItem);

            // 一括設定するプロパティ値を子アイテムに設定
            BatchChangeExecute(folderItem);
        }

        /// <summary>
        /// 編集済みのツリーアイテムから編集内容を作成する
        /// </summary>
        private void GetEditTreeItems()
        {
            // Scans every root of the InFolder tree. Each edited node yields one record, Add when
            // IsNewItem is set and Update otherwise, so a moved node gets an Update here besides
            // its Move record from MoveExecute. These records are what survive the reload in
            // SaveIndex.
            foreach (ProposedTree treeItem in GetTreeItems(ProposedTreeList).Where(o => o.IsEdited))
            {
                ProposedEdit edit = new ProposedEdit();
                if (treeItem.IsNewItem)
                {
                    // 新規作成
                    edit.SetAddData(treeItem);
                }
                else
                {
                    // 更新
                    edit.SetUpdateData(treeItem);
                }

                // 非公開の場合はお客様向けフォルダを空にする
                if (!treeItem.ProposedImage.IsPublic)
                {
                    edit.NewTreeItem.ProposedImage.OutFolder = string.Empty;
                }

                ProposedEditList.Add(edit);
            }
        }

        /// <summary>
        /// 最新のツリー情報に編集内容を反映する
        /// </summary>
        private bool ReflectEditTreeItems()
        {
            ProposedTree targetItem;
            // Replays the records on the freshly loaded InFolder tree in a fixed order: deletes,
            // adds, moves, updates. The node list is re-read before the moves and before the
            // updates so those steps can find nodes that earlier steps added or relocated; the add
            // step uses the list taken before it. A record whose target cannot be found returns
            // false at once, leaving the remaining records unapplied.
            List<ProposedTree> treeItems = GetTreeItems(ProposedTreeList.First()).ToList();

            // 削除を反映する
            foreach (ProposedEdit edit in ProposedEditList.Where(o => o.Type == ProposedEdit.EditType.Delete))
            {
                if (edit.IsFolder)
                {
                    // Folders are identified by FullPath and Name and items by Id, because the
                    // reload created new node instances.
                    targetItem = treeItems.Where(o => o.FullPath == edit.TargetFullPath && o.Name == edit.TargetName).FirstOrDefault();
                }
                else
                {
                    targetItem = treeItems.Where(o => o.ProposedImage.Id == edit.NewTreeItem.ProposedImage.Id).FirstOrDefault();
                }

                if (targetItem == null)
                {
                    return false;
                }

                ProposedTree parentItem = targetItem.Parent;
                if (parentItem == null)
                {
                    // A root cannot be removed; the replay fails here.
                    return false;
                }

                parentItem.Children.Remove(targetItem);

                // Message keeps the text of the first change applied, whatever its kind; later
                // records do not overwrite it.
                if (Message == null)
                {
                    if (edit.IsFolder)
                    {
                        Message = string.Format(Resources.MSG_RESULT_DELETE_FOLDER, edit.TargetName);
                    }
                    else
                    {
                        Message = string.Format(Resources.MSG_RESULT_DELETE_DATA, edit.NewTreeItem.ProposedImage.FileName);
                    }
                }
            }

            // 追加を反映する
            foreach (ProposedEdit edit in ProposedEditList.Where(o => o.Type == ProposedEdit.EditType.Add))
            {
                if (edit.IsFolder)
                {
                    // A new folder's parent is the folder whose DispFolder equals the recorded
                    // parent path, while a new item's parent is matched by FullPath against the
                    // item's DispFolder.
                    targetItem = treeItems.Where(o => o.IsFolder && o.DispFolder == edit.TargetParentFullPath).FirstOrDefault();
                }
                else
                {
                    targetItem = treeItems.Where(o => o.IsFolder && o.FullPath == edit.NewTreeItem.DispFolder).FirstOrDefault();

                    // 最新のインデックスでIDを採番しなおす
                    string oldID = edit.NewTreeItem.ProposedImage.Id;
                    // The Id is drawn again from the index just reloaded, so it comes from the
                    // current index rather than the one loaded when the item was created.
                    edit.NewTreeItem.ProposedImage.Id = NewID();

                    string newID = edit.NewTreeItem.ProposedImage.Id;
                    // The server path is rebuilt from the new Id: its first four characters, then
                    // the next two, then Id-ServerEdaNo plus the extension of the old server path.
                    // With Id abcdef12, ServerEdaNo 3 and an old path ending .png it becomes
                    // abcd/ef/abcdef12-3.png. An Id shorter than six characters makes Substring
                    // throw.
                    string serverDir = newID.Substring(0, 4) + "/" + newID.Substring(4, 2);
                    string serverFileName = string.Format("{0}-{1}{2}", newID, edit.NewTreeItem.ServerEdaNo, Path.GetExtension(edit.NewTreeItem.ProposedImage.ServerPath));
                    edit.NewTreeItem.ProposedImage.ServerPath = serverDir + "/" + serverFileName;
                    // FullPath and Name follow the display file name under the recorded parent
                    // path: parent /A/ and file name x.png give /A/x.png/.
                    edit.NewTreeItem.FullPath = edit.TargetParentFullPath + edit.NewTreeItem.ProposedImage.FileName + "/";
                    edit.NewTreeItem.Name = edit.NewTreeItem.ProposedImage.FileName;

                    // Other edits, and the saved selection when it is this item, still refer to the
                    // old ID. They are rewritten so the moves and updates below and the selection
                    // restore can find the new item.
                    if (newID != oldID)
                    {
                        // 同じ素材に対する他の編集内容と選択状態のIDも置き換える
                        foreach (ProposedEdit otherEdit in ProposedEditList.Where(o => o.NewTreeItem.ProposedImage.Id == oldID))
                        {
                            otherEdit.NewTreeItem.ProposedImage.Id = newID;
                        }
                        // _keepSelectTreeItem was filled by SaveSelectedState in the reload just
                        // before this replay, and the second reload in SaveIndex restores from it
                        // without saving again, so the rewritten Id lets the selection land on the
                        // renumbered item.
                        if (_keepSelectTreeItem.ProposedImage.Id == oldID)
                        {
                            _keepSelectTreeItem.ProposedImage.Id = newID;
                        }
                    }
                }

                if (targetItem == null)
                {
                    return false;
                }

                ProposedTree addItem = new ProposedTree(edit.NewTreeItem, true);
                targetItem.AddChild(addItem, true, true);

                if (Message == null)
                {
                    if (edit.IsFolder)
                    {
                        Message = string.Format(Resources.MSG_RESULT_ADD_FOLDER, edit.NewTreeItem.Name);
                    }
                    else
                    {
                        Message = string.Format(Resources.MSG_RESULT_ADD_DATA, edit.NewTreeItem.ProposedImage.FileName);
                    }
                }
            }

            // 移動を反映する
            treeItems = GetTreeItems(ProposedTreeList.First()).ToList();
            foreach (ProposedEdit edit in ProposedEditList.Where(o => o.Type == ProposedEdit.EditType.Move))
            {
                if (edit.IsFolder)
                {
                    // A moved folder is found by its old DispFolder, recorded as TargetFullPath;
                    // the destination is found by the FullPath and Name recorded as NewFullPath
                    // and NewName.
                    targetItem = treeItems.Where(o => o.IsFolder && o.DispFolder == edit.TargetFullPath).FirstOrDefault();
                }
                else
                {
                    targetItem = treeItems.Where(o => o.ProposedImage.Id == edit.NewTreeItem.ProposedImage.Id).FirstOrDefault();
                }

                if (targetItem == null)
                {
                    return false;
                }

                ProposedTree destinationItem = treeItems.Where(o => o.FullPath == edit.NewFullPath && o.Name == edit.NewName).FirstOrDefault();
                if (destinationItem == null)
                {
                    return false;
                }

                // The node is detached from its current parent and attached under the destination,
                // the same two steps MoveExecute performed on the local tree.
                targetItem.Parent.Children.Remove(targetItem);
                destinationItem.AddChild(targetItem, true, true);

                if (Message == null)
                {
                    if (edit.IsFolder)
                    {
                        Message = string.Format(Resources.MSG_RESULT_MOVE_FOLDER, targetItem.Name);
                    }
                    else
                    {
                        Message = string.Format(Resources.MSG_RESULT_MOVE_DATA, targetItem.ProposedImage.FileName);
                    }
                }
            }

            // 更新を反映する
            treeItems = GetTreeItems(ProposedTreeList.First()).ToList();
            foreach (ProposedEdit edit in ProposedEditList.Where(o => o.Type == ProposedEdit.EditType.Update))
            {
                if (edit.IsFolder)
                {
                    targetItem = treeItems.Where(o => o.IsFolder && o.DispFolder == edit.TargetFullPath).FirstOrDefault();
                }
                else
                {
                    targetItem = treeItems.Where(o => o.ProposedImage.Id == edit.NewTreeItem.ProposedImage.Id).FirstOrDefault();
                }

                if (targetItem == null)
                {
                    return false;
                }

                // Only the data model and LocalImageFile are taken over; the node's place in the
                // tree is left to the move step. Copying LocalImageFile is what lets
                // UploadImageFile, which walks this rebuilt tree, find the newly registered
                // images.
                targetItem.ProposedImage.DataModel.Copy(edit.NewTreeItem.ProposedImage.DataModel);
                targetItem.LocalImageFile = edit.NewTreeItem.LocalImageFile;

                if (Message == null)
                {
                    if (edit.IsFolder)
                    {
                        Message = string.Format(Resources.MSG_RESULT_EDIT_FOLDER, edit.NewTreeItem.Name);
                    }
                    else
                    {
                        Message = string.Format(Resources.MSG_RESULT_EDIT_DATA, edit.NewTreeItem.ProposedImage.FileName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 画像ファイルをローカルの作業フォルダに登録する
        /// </summary>
        private void RegistImageFile(string sourceFile, ProposedTree treeItem)
        {
            // 枝番を採番する
            if (treeItem.ServerEdaNo == -1)
            {
                // ServerEdaNo of -1 means no number yet: the first registration takes one from the
                // index and uses it for both names, while later registrations only raise
                // LocalEdaNo. With ServerEdaNo 2, the first file is stored locally as Id-2 and the
                // next as Id-3, while the server name stays Id-2 with the newest file's extension.
                treeItem.ServerEdaNo = _proposedIndex.NewEdaNo(treeItem.ProposedImage);
                treeItem.LocalEdaNo = treeItem.ServerEdaNo;
            }
            else
            {
                treeItem.LocalEdaNo++;
            }

            string localFileName = string.Format("{0}-{1}{2}", treeItem.ProposedImage.Id, treeItem.LocalEdaNo, Path.GetExtension(sourceFile));
            string serverFileName = string.Format("{0}-{1}{2}", treeItem.ProposedImage.Id, treeItem.ServerEdaNo, Path.GetExtension(sourceFile));

            List<string> folders = treeItem.ProposedImage.GetFolderLevel();
            // The local copy lives under DataDirectory/TEIAN followed by the item's folder levels
            // joined with slashes, the same folder part used in ServerPath; the folder is created
            // on demand.
            string baseDir = Path.Combine(MainUtilVM.Instance.DataDirectory, ProposedIndexVM.TEIAN);
            string folderPath = string.Join("/", folders);
            string localDir = Path.Combine(baseDir, folderPath);

            if (!Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            string localFile = Path.Combine(localDir, localFileName);
            // Overwrites an existing local copy of the same name.
            File.Copy(sourceFile, localFile, true);

            // 読み取り専用属性を外す
            FileAttributes attributes = File.GetAttributes(localFile);
            // A read-only copy would make a later overwrite of the same name fail, so the
            // attribute is cleared right after copying.
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(localFile, attributes & ~FileAttributes.ReadOnly);
            }

            // Setting ServerPath satisfies the server-path check in IsEnteredRequiredProperty; for
            // a new item, ReflectEditTreeItems rebuilds it from the final Id at save.
            treeItem.ProposedImage.ServerPath = folderPath + "/" + serverFileName;
            treeItem.LocalImageFile = localFile;

            // ファイル名が未入力の場合は登録したファイル名を設定する
            if (string.IsNullOrEmpty(treeItem.ProposedImage.FileName))
            {
                treeItem.ProposedImage.FileName = Path.GetFileName(sourceFile);
            }
        }

        /// <summary>
        /// 一括変更の実行
        /// </summary>
        private void BatchChangeExecute(ProposedTree treeItem)
        {
            // 公開期間開始日の一括変更
            if (treeItem.IsBatchChangeOpenDate)
            {
                // Each batch value is applied only when its flag is set, and the dates only when a
                // value is present; the out-folder change has no value check.
                if (treeItem.BatchChangeOpenDate.HasValue)
                {
                    BatchChangeOpenDate(treeItem, treeItem.BatchChangeOpenDate.Value, treeItem.IsBatchChangeOpenDateSubFolder);
                }
            }

            // 公開期間終了日の一括変更
            if (treeItem.IsBatchChangeExpirationDate)
            {
                if (treeItem.BatchChangeExpirationDate.HasValue)
                {
                    BatchChangeExpirationDate(treeItem, treeItem.BatchChangeExpirationDate.Value, treeItem.IsBatchChangeExpirationDateSubFolder);
                }
            }

            // お客様公開階層の一括変更
            if (treeItem.IsBatchChangeOutFolder)
            {
                BatchChangeOutFolder(treeItem, treeItem.BatchChangeOutFolder);
            }
        }

        /// <summary>
        /// 公開期間開始日を一括設定する
        /// </summary>
        private void BatchChangeOpenDate(ProposedTree treeItem, DateTime openDate, bool isApplySubFolder)
        {
            // 現在のフォルダの直下に存在する項目に適用する
            foreach (ProposedTree child in treeItem.Children)
            {
                // Only non-folder children that the current user may edit by department get the
                // date; the others are skipped without notice.
                if(! child.IsFolder)
                {
                    // 直下にフォルダ以外の項目が存在した場合は適用する
                    string division = child.ProposedImage.EntryDepart;
                    string ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
                    bool isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();

                    if(DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
                    {
                        // 編集可能な項目に限る
                        child.ProposedImage.OpenDate = openDate;
                    }
                }
            }

            // The recursion visits every child, folders and items alike, applying the same rules
            // one level down each time.
            if (isApplySubFolder)
            {
                // サブフォルダに適用する設定である場合は適用する
                foreach (ProposedTree child in treeItem.Children)
                {
                    BatchChangeOpenDate(child, openDate, isApplySubFolder);
                }
            }
        }

        /// <summary>
        /// 公開期間終了日を一括設定する
        /// </summary>
        private void BatchChangeExpirationDate(ProposedTree treeItem, DateTime expirationDate, bool isApplySubFolder)
        {
            // 現在のフォルダの直下に存在する項目に適用する
            foreach (ProposedTree child in treeItem.Children)
            {
                if (!child.IsFolder)
                {
                    // 直下にフォルダ以外の項目が存在した場合は適用する
                    string division = child.ProposedImage.EntryDepart;
                    string ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
                    bool isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();

                    if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
                    {
                        // 編集可能な項目に限る
                        child.ProposedImage.ExpirationDate = expirationDate;
                    }
                }
            }

            if (isApplySubFolder)
            {
                // サブフォルダに適用する設定である場合は適用する
                foreach (ProposedTree child in treeItem.Children)
                {
                    BatchChangeExpirationDate(child, expirationDate, isApplySubFolder);
                }
            }
        }

        /// <summary>
        /// お客様公開階層を一括設定する
        /// </summary>
        private void BatchChangeOutFolder(ProposedTree treeItem, string outFolder)
        {
            // 現在のフォルダの直下に存在する項目に適用する
            foreach (ProposedTree child in treeItem.Children)
            {
                // Unlike the date changes, this applies only to direct children and never descends
                // into sub-folders; each editable item is also made public.
                if (!child.IsFolder)
                {
                    // 直下にフォルダ以外の項目が存在した場合は適用する
                    string division = child.ProposedImage.EntryDepart;
                    string ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
                    bool isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();

                    if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
                    {
                        // 編集可能な項目に限る
                        child.ProposedImage.IsPublic = true;
                        child.ProposedImage.OutFolder = outFolder;
                    }
                }
            }
        }

        /// <summary>
        /// フォルダ(ツリーアイテム)配下の素材情報にフォルダパスを再設定する
        /// </summary>
        private void UpdateFolderPath(ProposedTree treeItem)
        {
            // orgItem captures the node before its paths change, for the Rename record below.
            ProposedTree orgItem = new ProposedTree(treeItem, true);

            // フォルダパスを再設定
            if (treeItem.Parent != null)
            {
                // A node's FullPath is its parent's FullPath plus its Name and a slash, and a
                // root's is /Name/. Renaming folder B under /A/ to C gives /A/C/, and the
                // recursion then puts every descendant under /A/C/.
                treeItem.FullPath = treeItem.Parent.FullPath + treeItem.Name + "/";
            }
            else
            {
                // 親が無い場合は最上位のフォルダ名
                treeItem.FullPath = string.Format("/{0}/", treeItem.Name);
            }

            if (treeItem.ProposedImage != null)
            {
                // For folders, DispFolder is compared with the new FullPath; for items, with the
                // parent's FullPath. Either mismatch marks the node edited, so GetEditTreeItems
                // records it.
                if (treeItem.IsFolder)
                {
                    // フォルダパスの内部情報をリネーム実行に併せて更新
                    if (treeItem.DispFolder != treeItem.FullPath)
                    {
                        treeItem.DispFolder = treeItem.FullPath;
                        treeItem.IsEdited = true;

                        // 新規作成と移動はリネーム処理を追加しない
                        if (! treeItem.IsNewItem && ! treeItem.IsMoveItem)
                        {
                            // New and moved folders are excluded; a Rename record is created only
                            // for folders that already existed in place.
                            ProposedEdit edit = new ProposedEdit();
                            edit.SetRenameData(orgItem, treeItem);
                            ProposedEditList.Add(edit);
                        }
                    }
                }
                else
                {
                    // フォルダパスの内部情報を上の階層と合わせた更新
                    if (treeItem.DispFolder != treeItem.Parent.FullPath)
                    {
                        // treeItem.Parent is read without a null check, so an item node is
                        // expected to sit under a folder.
                        treeItem.DispFolder = treeItem.Parent.FullPath;
                        treeItem.IsEdited = true;
                    }
                }
            }

            foreach (ProposedTree child in treeItem.Children)
            {
                UpdateFolderPath(child);
            }
        }

        /// <summary>
        /// 管理サーバー上の提案素材インデックスファイルを最新のもので置き換える
        /// </summary>
        private async Task<bool> UpdateIndexFile(ProposedTree topItem)
        {
            // 管理サーバー上の提案素材インデックスのバックアップ
            if (! await _proposedIndex.BackupIndex())
            {
                // A failed backup returns false before the index is changed or uploaded. The list
                // passed to ReplaceItems comes from GetTreeImages, which also yields the records
                // held by folders, so folder rows with no Id take part in the replacement.
                MessageBox.Show(_proposedIndex.Message);
                return false;
            }

            // The item list under the first root replaces the index rows under that root. Rows with
            // no folder in this tree and rows under other roots are kept.
            _proposedIndex.ReplaceItems(GetTreeImages(topItem).ToList());

            // 自分のＰＣ上の提案素材インデックスを管理サーバーにアップロードする
            if (!await _proposedIndex.UploadIndex())
            {
                MessageBox.Show(_proposedIndex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 新規IDを取得する
        /// </summary>
        private string NewID()
        {
            // Delegates to the index loaded by GetProposedImageIndex; both the provisional Id in
            // AddNewProposed and the final one in ReflectEditTreeItems come from here.
            return _proposedIndex.NewID();
        }

        /// <summary>
        /// 表示するツリーリストを切り替える
        /// </summary>
        private void SetDispTree()
        {
            if (IsDispPreviewOutFolder)
            {
                // お客様向けツリー
                DispProposedTreeList = ProposedOutFolderTreeList;
            }
            else
            {
                // 社内ツリー
                DispProposedTreeList = ProposedTreeList;
            }

            // Raised here because the DispProposedTreeList setter does not notify.
            OnPropertyChanged(() => DispProposedTreeList);
        }

        #region ツリー
        /// <summary>
        /// 管理サーバー上の提案素材インデックスファイルを再取得する
        /// </summary>
        private async Task<bool> ReloadProposedImageIndex(bool isSaveState = true)
        {
            // isSaveState false keeps the snapshot from the previous call; SaveIndex uses that for
            // its second reload so the selection returns to the item chosen before saving, with
            // any renumbered Id.
            if (isSaveState)
            {
                SaveSelectedState();
            }

            await GetProposedImageIndex();

            RestoreSelectedState();

            return true;
        }

        /// <summary>
        /// ツリーリストの全アイテムを取得する
        /// </summary>
        private IEnumerable<ProposedTree> GetTreeItems(ObservableCollection<ProposedTree> treeList)
        {
            // Lazy depth-first pre-order walk in which each node comes before its descendants.
            // Callers that change Children while walking copy the result with ToList first,
            // because changing a collection during its enumeration throws
            // InvalidOperationException.
            foreach (ProposedTree child in treeList)
            {
                yield return child;

                foreach (ProposedTree descendant in GetTreeItems(child.Children))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// 指定のアイテムとその配下の全アイテムを取得する
        /// </summary>
        private IEnumerable<ProposedTree> GetTreeItems(ProposedTree treeItem)
        {
            // Yields the node itself first, then its subtree in the same order; OnPreviewDragOver
            // relies on the node itself being included to reject dropping a folder onto itself.
            yield return treeItem;

            foreach (ProposedTree child in treeItem.Children)
            {
                foreach (ProposedTree descendant in GetTreeItems(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// 指定のアイテムとその配下の素材情報を取得する
        /// </summary>
        private IEnumerable<ProposedImageVM> GetTreeImages(ProposedTree treeItem)
        {
            // Nodes without a record are skipped, but their children are still visited.
            if (treeItem.ProposedImage != null)
            {
                yield return treeItem.ProposedImage;
            }

            foreach (ProposedTree child in treeItem.Children)
            {
                foreach (ProposedImageVM image in GetTreeImages(child))
                {
                    yield return image;
                }
            }
        }

        /// <summary>
        /// ツリー情報の並び替え
        /// </summary>
        private void SortTreeList(ObservableCollection<ProposedTree> treeList)
        {
            // The node list is copied before sorting because SortChild reorders Children, which
            // would break a live enumeration.
            List<ProposedTree> treeItems = GetTreeItems(treeList).ToList();
            foreach (ProposedTree treeItem in treeItems)
            {
                if (treeItem.Children != null)
                {
                    treeItem.SortChild();
                }
            }
        }

        /// <summary>
        /// １レベル毎のディレクトリ情報に分岐した形式のツリー情報を作成する
        /// </summary>
        private void CreateProposedTreeList()
        {
            List<ProposedImageVM> resultProposedImageList = new List<ProposedImageVM>();
            // Both trees are built from one copy of the index list, the InFolder tree first. Each
            // build rewrites FormatedFolder on the shared items before reading it, so the two
            // builds run one after the other.
            resultProposedImageList.AddRange(_proposedIndex.ProposedImageList);

            ProposedTreeList = CreateProposedTreeList(resultProposedImageList, true);
            ProposedOutFolderTreeList = CreateProposedTreeList(resultProposedImageList, false);

            SetDispTree();
        }

        /// <summary> 管理サーバー上の提案素材インデックスからツリー情報を作成する（ターゲットフォルダを切り替える等のために毎回新規作成して作り直す） </summary>
        private ObservableCollection<ProposedTree> CreateProposedTreeList(List<ProposedImageVM> proposedImageList, bool isSyanai)
        {
            ObservableCollection<ProposedTree> result = new ObservableCollection<ProposedTree>();

            foreach (ProposedImageVM item in proposedImageList)
            {
                if (isSyanai)
                {
                    // The InFolder or OutFolder path is normalized; an empty path gives null and
                    // the item is left out of this tree.
                    item.FormatedFolder = FormatFolderPath(item.InFolder);
                }
                else
                {
                    item.FormatedFolder = FormatFolderPath(item.OutFolder);
                }
            }

            // Sorted by folder, then file name; the merge loop below depends on this order.
            List<ProposedImageVM> imageList = proposedImageList.Where(o => o.FormatedFolder != null).OrderBy(f => f.FormatedFolder).ThenBy(f => f.FileName).ToList();

            // フォルダを新規作成した場合はフォルダのパスだけが存在した状態なのでフォルダ関係のみのリストを作る
            List<string> folderList = new List<string>();
            IEnumerable<string> folders = imageList.GroupBy(f => f.FormatedFolder).Select(f => f.Key);

            folderList.AddRange(folders);

            // With no items at all, the tree still gets the default top folder; the split below
            // accepts it whether or not it has slashes.
            if (folderList.Count() == 0)
            {
                // 登録データが一件も無い場合（デフォルトのトップフォルダ名だけある場合）
                folderList.Add(_topFolderName);
            }

            foreach (string folderPath in folderList)
            {
                // A path such as /A/B/ splits into an empty string, A, B and an empty string.
                // Empty parts are skipped and lv counts only real levels, so A is looked up among
                // the roots and B among A's children.
                string[] folderNames = folderPath.Split('/');

                ProposedTree targetItem = null;
                int lv = 0;
                foreach (string folder in folderNames)
                {
                    if (folder == String.Empty)
                    {
                        continue;
                    }

                    // 登録リストからフォルダリストを作成する
                    ProposedTree foundChild = null;

                    if (lv == 0)
                    {
                        // ツリー構造の最上階層のセット
                        foreach (ProposedTree child in result)
                        {
                            // The search does not stop at a match, so with duplicate names the
                            // last matching node is used.
                            if (child.Name == folder)
                            {
                                foundChild = child;
                                targetItem = foundChild;
                            }
                        }

                        // ツリーに現在のプロパティが存在しなかった場合は追加する
                        if (foundChild == null)
                        {
                            ProposedTree resultTree = new ProposedTree(folder, isSyanai);
                            result.Add(resultTree);
                            targetItem = resultTree;
                        }
                    }
                    else
                    {
                        foreach (ProposedTree child in targetItem.Children)
                        {
                            if (child.Name == folder)
                            {
                                foundChild = child;
                                targetItem = foundChild;
                            }
                        }

                        // ツリーに現在のプロパティが存在しなかった場合は追加する
                        if (foundChild == null)
                        {
                            ProposedTree resultTree = new ProposedTree(folder, isSyanai);
                            targetItem.AddChild(resultTree, true);
                            targetItem = resultTree;
                        }
                    }

                    lv++;
                }
            }

            // 対象のインデックスをフォルダ順にソートしておく
            List<ProposedTree> treeItems = GetTreeItems(result).OrderBy(f => f.FullPath).ToList();

            // Merge walk: nodes sorted by FullPath are paired with items sorted by FormatedFolder
            // while a single index moves forward through the items. With folders /A/ and /A/B/ and
            // items x in /A/ and y in /A/B/, node /A/ takes x and stops at y, then node /A/B/
            // takes y. This needs both orders to agree and every item folder to equal some node's
            // FullPath; otherwise the walk halts at that item and later items are not placed.
            int index = 0;
            foreach (ProposedTree target in treeItems)
            {
                for (; index < imageList.Count; index++)
                {
                    ProposedImageVM image = imageList.ElementAt(index);

                    if (target.FullPath != image.FormatedFolder)
                    {
                        break;
                    }

                    // A record with no Id is the folder's own row and becomes the folder's
                    // ProposedImage; any other record becomes an item child.
                    if (String.IsNullOrEmpty(image.Id))
                    {
                        // フォルダに情報登録する
                        target.ProposedImage = image;
                    }
                    else
                    {
                        // 素材をフォルダの子要素として追加する
                        ProposedTree resultTree = new ProposedTree(image, isSyanai);
                        target.AddChild(resultTree, false);
                    }
                }
            }

            // 新規にフォルダを作成したときＩＦまたはＯＦの情報がないのでダミーを作る
            foreach (ProposedTree folder in treeItems.Where(o => o.IsFolder && o.ProposedImage == null))
            {
                // Folders with no record of their own get a placeholder whose InFolder or
                // OutFolder is the folder path, so every folder built here has a ProposedImage for
                // the edit checks.
                ProposedImage proposedImageDMO = new ProposedImage();
                if (isSyanai)
                {
                    proposedImageDMO.InFolder = folder.FullPath;
                }
                else
                {
                    proposedImageDMO.OutFolder = folder.FullPath;
                }

                // 子アイテムから出展部門を拾ってくる
                ProposedTree firstChild = GetTreeItems(folder).ToList().Where(o => ! o.IsFolder).FirstOrDefault();

                // EntryDepart is taken from the first item found in a depth-first walk of the
                // folder; the dates are set to now only when such an item exists.
                if (firstChild != null)
                {
                    proposedImageDMO.EntryDepart = firstChild.ProposedImage.EntryDepart;
                    proposedImageDMO.EntryDate = DateTime.Now;
                    proposedImageDMO.UpDate = DateTime.Now;
                }

                folder.ProposedImage = new ProposedImageVM(proposedImageDMO);
            }

            // This runs after the placeholder step, so for root folders it overrides the
            // department and dates set there.
            if (_isEditableTopFolder == false)
            {
                foreach (ProposedTree folder in result)
                {
                    folder.ProposedImage.EntryDepart = String.Empty;
                    folder.ProposedImage.UpdateDepart = String.Empty;
                    folder.ProposedImage.EntryDate = DateTime.MinValue;
                    folder.ProposedImage.UpDate = DateTime.MinValue;
                }
            }

            SortTreeList(result);

            return result;
        }

        /// <summary>
        /// フォルダパスを社内用フォルダプロパティのフォルダパスに合わせてフォーマットして返す
        /// </summary>
        private string FormatFolderPath(string folderPath)
        {
            // Adds a leading and trailing slash when missing: A/B becomes /A/B/, /A/ stays
            // unchanged and a lone / stays /. Null or empty returns null.
            if (String.IsNullOrEmpty(folderPath))
            {
                return null;
            }

            string resultPath = folderPath;

            // 先頭が「/」で始まっていない・末尾が「/」で終わっていない場合は補正する
            if (resultPath.Substring(0, 1) != "/")
            {
                resultPath = "/" + resultPath;
            }

            if (resultPath.Substring(resultPath.Length - 1, 1) != "/")
            {
                resultPath += "/";
            }

            return resultPath;
        }

        #endregion

        #region D&D

        /// <summary>
        /// ドラッグ実行時のインスタンスを作成する
        /// </summary>
        private void CreateDragPreviewWindow(Visual visual)
        {
            // Any previous preview is destroyed first, so at most one preview window exists.
            DestroyDragPreviewWindow();
            _dragPreviewWindow = new DragPreviewWindow(visual);
        }

        /// <summary>
        /// ドラッグ実行時のインスタンスを破棄する
        /// </summary>
        private void DestroyDragPreviewWindow()
        {
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Destroy();
            }
            _dragPreviewWindow = null;
        }

        /// <summary>
        /// ドロップ時のツリーアイテムの移動を実行する
        /// </summary>
        public void OnDrop(object sender, DragEventArgs e)
        {
            // Marked handled before the checks, so the drop does not bubble further even when it
            // is ignored.
            e.Handled = true;

            // ドロップ先を特定
            FrameworkElement itemControl = GetTargetItemControl(sender, e.OriginalSource);

            if (itemControl == null)
            {
                return;
            }

            // ドロップのDataContextを取得
            ProposedTree targetDataContext = itemControl.DataContext as ProposedTree;
            // List entries carry a KeyValuePair, not a ProposedTree, so drops onto the image list
            // end here; only tree nodes can be drop targets.
            if (targetDataContext == null)
            {
                return;
            }

            // ドラッグのDataContextを取得
            ProposedTree data = e.Data.GetData(typeof(ProposedTree)) as ProposedTree;
            // Reads the node put on the drag by OnPreviewMouseMove; WPF stores a plain object
            // under its type name, so asking for typeof(ProposedTree) retrieves it.
            if (data == null)
            {
                return;
            }

            // ドロップ処理を実行
            MoveExecute(data, targetDataContext);
        }

        /// <summary>
        /// ドラッグ実行時のイベント
        /// </summary>
        public void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ドラッグタイプを特定
            FrameworkElement itemControl = GetTargetItemControl(sender, e.OriginalSource);

            // Records the drag start only for nodes whose whole subtree the user may edit;
            // clearing _dragSource otherwise keeps OnPreviewMouseMove from starting a drag.
            if (itemControl == null)
            {
                _dragSource = null;
                return;
            }

            // ドラッグ開始前に権限チェックを行う
            if (! CheckEditableItem(itemControl, true))
            {
                _dragSource = null;
                return;
            }

            // The start point is taken relative to the root element (null argument) and compared
            // with later positions in OnPreviewMouseMove.
            _dragPoint = e.GetPosition(null);
            _dragSource = e.OriginalSource;
        }

        /// <summary>
        /// マウスを動かしたときのイベント
        /// </summary>
        public void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point currentPosition = e.GetPosition(null);
            Vector diff = _dragPoint - currentPosition;

            if (e.LeftButton != MouseButtonState.Pressed || _dragSource == null)
            {
                return;
            }

            // No drag starts until the pointer has moved beyond the system minimum drag distance
            // on at least one axis.
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            {
                // ドラッグ最小距離に達していない場合は処理しない
                return;
            }

            object data = null;

            // ドラッグ中にフォルダに関する処理である場合
            TreeViewItem folderItemControl = VisualHelper.GetNearestContainerFromParent<TreeViewItem>(_dragSource as FrameworkElement);

            // Dragging from the tree carries the tree node itself; dragging from the image list
            // carries the node looked up by the entry's Id. When both containers are found, the
            // list item takes precedence because it is checked last.
            if (folderItemControl != null)
            {
                ContentPresenter folderItemContentPresenter = VisualHelper.GetNearestContainerFromChildren<ContentPresenter>(folderItemControl, 0).First();
                CreateDragPreviewWindow(folderItemContentPresenter);
                data = folderItemControl.DataContext;
            }

            // ドラッグ中にファイルに関する処理である場合
            ListBoxItem imageItemControl = VisualHelper.GetNearestContainerFromParent<ListBoxItem>(_dragSource as FrameworkElement);

            if (imageItemControl != null)
            {
                ContentPresenter imageItemContentPresenter = VisualHelper.GetNearestContainerFromChildren<ContentPresenter>(imageItemControl, 0).First();
                CreateDragPreviewWindow(imageItemContentPresenter);

                KeyValuePair<string, Tuple<BitmapImage, string, bool>> item = (KeyValuePair<string, Tuple<BitmapImage, string, bool>>)imageItemControl.DataContext;
                data = SearchTreeItem(item.Key);
            }

            if (data != null)
            {
                // DoDragDrop runs the drag loop and returns only when the drag ends, after OnDrop
                // and OnQueryContinueDrag have run.
                DragDrop.DoDragDrop((FrameworkElement)sender, data, DragDropEffects.Move);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 移動中にマウスが移動することによるインスタンスの更新
        /// </summary>
        public void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Ends the drag state on button release, Escape, cancel or drop, removing the preview
            // and clearing _dragSource; otherwise the preview follows the mouse on every query.
            if (!e.KeyStates.HasFlag(DragDropKeyStates.LeftMouseButton)
                || e.EscapePressed
                || e.Action == DragAction.Cancel
                || e.Action == DragAction.Drop)
            {
                DestroyDragPreviewWindow();
                _dragSource = null;
                return;
            }

            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Show();
                _dragPreviewWindow.UpdateWindowLocationToMousePosition();
            }
        }

        /// <summary>
        /// ドラッグ中にマウスが移動した時の処理
        /// </summary>
        public void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            // ツリーのドラッグオーバー
            TreeView tree = sender as TreeView;
            if (tree != null)
            {
                ScrollViewer scrollViewer = VisualHelper.GetNearestContainerFromChildren<ScrollViewer>(tree, 0).FirstOrDefault();

                if (scrollViewer != null)
                {
                    // Auto-scrolls the tree while dragging: within 20 units of the top edge the
                    // offset drops by 5 per event, within 20 of the bottom it grows by 5. With
                    // ActualHeight 300, a pointer at Y 285 scrolls down.
                    const double margin = 20;
                    const double scrollOffset = 5;

                    Point p = e.GetPosition(scrollViewer);

                    double offset = scrollViewer.VerticalOffset;
                    double newOffset = offset;

                    if (p.Y <= margin)
                    {
                        newOffset = offset - scrollOffset;
                    }
                    else if (p.Y >= scrollViewer.ActualHeight - margin)
                    {
                        newOffset = offset + scrollOffset;
                    }

                    scrollViewer.ScrollToVerticalOffset(newOffset);
                }
            }

            FrameworkElement itemControl = GetTargetItemControl(sender, e.OriginalSource);

            // ツリーアイテム上へのドラッグの場合
            if (itemControl is TreeViewItem)
            {
                // ドロップ先がフォルダの場合のみドロップ可能
                ProposedTree item = (ProposedTree)itemControl.DataContext;
                // Drops are refused on items; only folders accept them.
                if (!item.IsFolder)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;

                    return;
                }

                // ドラッグ中のデータを取得
                ProposedTree dragData = e.Data.GetData(typeof(ProposedTree)) as ProposedTree;
                if (dragData == null)
                {
                    return;
                }

                // A folder cannot go into itself or any folder beneath it, since
                // GetTreeItems(dragData) includes dragData; an item cannot go back into its
                // current folder.
                if (dragData.IsFolder)
                {
                    // サブアイテムにドロップできないようにする
                    if (GetTreeItems(dragData).Contains(item))
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;

                        return;
                    }
                }
                else
                {
                    // 移動先が自分の所属フォルダ以外であること
                    if (item == dragData.Parent)
                    {
                        e.Effects = DragDropEffects.None;
                        e.Handled = true;

                        return;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// ドラッグアンドドロップ等で操作を行ったツリーアイテムの判定
        /// </summary>
        private FrameworkElement GetTargetItemControl(object sender, object originalSource)
        {
            // Both container types are looked up from the original source; when both are found,
            // the list box item wins because it is assigned last.
            FrameworkElement result = null;

            // ドラッグタイプを特定
            TreeViewItem folderItemControl = VisualHelper.GetNearestContainer<TreeViewItem>((UIElement)originalSource);
            if (folderItemControl != null)
            {
                result = folderItemControl as FrameworkElement;
            }

            ListBoxItem imageItemControl = VisualHelper.GetNearestContainer<ListBoxItem>((UIElement)originalSource);
            if (imageItemControl != null)
            {
                result = imageItemControl as FrameworkElement;
            }

            return result;
        }

        #endregion
    }
}
