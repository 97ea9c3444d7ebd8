/*
 * Shows a catalogue of sample plans, loaded from a shared index, as a folder tree. The user can
 * preview, search, add, register image and PDF files for, delete, move and batch-edit entries,
 * then save back to cloud storage. The index loads on first selection and becomes one or two
 * trees, built from InFolder and from OutFolder, and one of them is bound as
 * DispSamplePlanTreeList. Selecting a tree item runs ReflectSamplePlanInfo, which picks the info
 * panel and loads preview bitmaps. Edits live as IsEdited flags on tree items plus delete, move
 * and rename entries in SamplePlanEditList. Saving locks the index, turns flags into edits,
 * reloads the index, replays the edits onto it, uploads the index and local files, then unlocks
 * and rebuilds; MainUtilVM.Instance holds the shared busy indicator, IsEditing/IsSaving flags and
 * current user.
 */
using Microsoft.Win32;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Common.Service;
using Lorvolin.LuminousPlanner.Controls;
using Lorvolin.LuminousPlanner.Controls.Helpers;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.Properties;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using FileAttributes = System.IO.FileAttributes;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels
{
    /// <summary>
    /// サンプルプランタブビューモデル
    /// </summary>
    public class SamplePlanTabVM : ViewModelBase
    {
        /// <summary>
        /// サンプルプラン情報表示領域を定義する定数
        /// </summary>
        public enum InfoViewType
        {
            /// <summary>
            /// Chosen by ReflectSamplePlanInfo for a folder while IsDispInfo is false, and by a
            /// search that does not end in exactly one match; the panel lists preview images of
            /// several plans.
            /// </summary>
            ImageList,
            /// <summary>
            /// Chosen when the selected tree item carries a plan with a non-empty Id;
            /// SelectedSamplePlan is then that plan and its preview loads.
            /// </summary>
            ImageInfo,
            /// <summary>
            /// Chosen for a folder, meaning an item with no plan or an empty Id, while IsDispInfo
            /// is true.
            /// </summary>
            FolderInfo,
        }

        /// <summary>
        /// Root folder name used when the index yields no usable folder, so a built tree has at
        /// least one root.
        /// </summary>
        private string _topFolderName = Resources.DEFAULT_TOP_FOLDER_SAMPLE_PLAN;
        /// <summary>
        /// Null until the first load, which Selected uses to load only once. It handles the index
        /// lock, new Ids and EdaNo numbers, the backup and the upload of the index.
        /// </summary>
        private SamplePlanIndexVM _samplePlanIndex;
        /// <summary>
        /// Copy of the selected item taken before a reload; RestoreSelectedState finds its
        /// counterpart in the new tree by Name and FullPath for folders and by plan Id for plans.
        /// </summary>
        private SamplePlanTree _keepSelectTreeItem;
        /// <summary>
        /// FullPath of every expanded item at snapshot time, reapplied after the tree is rebuilt.
        /// </summary>
        private List<string> _keepExpandedList;

        #region D&D
        /// <summary>
        /// Window-relative position of the left-button press, compared with later mouse positions
        /// to decide when movement counts as a drag.
        /// </summary>
        private Point _dragPoint;
        /// <summary>
        /// Element under the press; set to null when the press was not on a fully editable item,
        /// which keeps OnPreviewMouseMove from starting a drag.
        /// </summary>
        private object _dragSource;
        /// <summary>
        /// At most one preview window exists, because CreateDragPreviewWindow destroys the previous
        /// one before creating another.
        /// </summary>
        private DragPreviewWindow _dragPreviewWindow;
        #endregion

        /// <summary>
        /// Left false by this class, so CreateSamplePlanTreeList clears department and date fields
        /// on every root folder it builds.
        /// </summary>
        private bool _isEditableTopFolder;
        /// <summary>
        /// Starts true so the image list shows its empty state before any list has been loaded.
        /// </summary>
        private bool _isNoDataSamplePlanList = true;

        /// <summary>
        /// Built from InFolder for internal users and from OutFolder for others; SaveIndex replays
        /// edits onto this tree and uploads from its first root.
        /// </summary>
        private ObservableCollection<SamplePlanTree> _samplePlanTreeList;
        /// <summary>
        /// Built from OutFolder and only for internal users, as the alternative view chosen by
        /// IsDispPreviewOutFolder.
        /// </summary>
        private ObservableCollection<SamplePlanTree> _samplePlanOutFolderTreeList;
        /// <summary>
        /// Whichever of the two trees SetDispTree bound; editing, searching and selection work
        /// against this one.
        /// </summary>
        private ObservableCollection<SamplePlanTree> _dispSamplePlanTreeList;
        private SamplePlanTree _selectedSamplePlanTreeItem;

        private InfoViewType _dispInfoViewType;
        private SamplePlanVM _selectedSamplePlan;
        /// <summary>
        /// Keyed by plan Id; each tuple holds the preview bitmap, the plan's FileName and whether a
        /// bitmap was obtained.
        /// </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _samplePlanPhotoList;
        /// <summary>
        /// Holds at most one entry, for the selected plan, and is set to null when no preview
        /// exists.
        /// </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _dispSamplePlanImage = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _dispEditSamplePlanImage = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
        private string _searchSamplePlanID;
        /// <summary>
        /// Backing store for the list selection; the property copies entries in and out rather than
        /// handing this dictionary to the binding.
        /// </summary>
        private Dictionary<string, Tuple<BitmapImage, string, bool>> _selectedSamplePlanListItem = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
        /// <summary>
        /// True shows folder details when a folder is selected; false shows the images of the
        /// folder's direct plans instead.
        /// </summary>
        private bool _isDispInfo = true;
        private int _imageScale;
        private bool _isDispPreviewOutFolder;
        /// <summary>
        /// Holds delete, move and rename edits while editing, plus add and update edits produced at
        /// save time; null means none, and the property recreates an empty list on the next read.
        /// </summary>
        private List<SamplePlanEdit> _samplePlanEditList;

        #region プロパティ
        /// <summary>
        /// サンプルプラン構魔理を取得/設定します
        /// </summary>
        public ObservableCollection<SamplePlanTree> SamplePlanTreeList
        {
            get
            {
                return _samplePlanTreeList;
            }
            // Raises no change notification; the tree becomes visible through
            // DispSamplePlanTreeList, which SetDispTree notifies after every rebuild.
            set
            {
                _samplePlanTreeList = value;
            }
        }

        /// <summary>
        /// サンプルプラン構のリストを取得/設定します
        /// </summary>
        public ObservableCollection<SamplePlanTree> SamplePlanOutFolderTreeList
        {
            get
            {
                return _samplePlanOutFolderTreeList;
            }
            set
            {
                _samplePlanOutFolderTreeList = value;
            }
        }

        /// <summary>
        /// サンプルプラン構のリストを取得/設定します
        /// </summary>
        public ObservableCollection<SamplePlanTree> DispSamplePlanTreeList
        {
            get
            {
                return _dispSamplePlanTreeList;
            }
            set
            {
                // Only VisibleInternalUserOnly is notified here; SetDispTree raises the change for
                // this property itself after assigning it.
                _dispSamplePlanTreeList = value;
                OnPropertyChanged(() => VisibleInternalUserOnly);
            }
        }

        /// <summary>
        /// サンプルプラン構魔理を取得/設定します
        /// </summary>
        public SamplePlanTree SelectedSamplePlanTreeItem
        {
            get
            {
                return _selectedSamplePlanTreeItem;
            }
            set
            {
                _selectedSamplePlanTreeItem = value;
                OnPropertyChanged(() => SelectedSamplePlanTreeItem);
                // Every assignment, including those from RestoreSelectedState, SelectFileCommand
                // and the add commands, reruns ReflectSamplePlanInfo, which expands ancestors and
                // switches the info panel unless a save has IsSaving set.
                ReflectSamplePlanInfo();
            }
        }

        /// <summary>
        /// 情報領域の表示状態を取得/設定します
        /// </summary>
        public InfoViewType DispInfoViewType
        {
            get
            {
                return _dispInfoViewType;
            }
            set
            {
                _dispInfoViewType = value;
                OnPropertyChanged(() => DispInfoViewType);
            }
        }

        /// <summary>
        /// サンプルプランリストにデータが存在するかの情報を取得/設定します
        /// </summary>
        public bool IsNoDataSamplePlanList
        {
            get
            {
                return _isNoDataSamplePlanList;
            }
            set
            {
                _isNoDataSamplePlanList = value;
                OnPropertyChanged(() => IsNoDataSamplePlanList);
            }
        }

        /// <summary>
        /// 選択したサンプルプランを取得/設定します
        /// </summary>
        public SamplePlanVM SelectedSamplePlan
        {
            get
            {
                return _selectedSamplePlan;
            }
            set
            {
                _selectedSamplePlan = value;
                OnPropertyChanged(() => SelectedSamplePlan);
                // Preview loading is tied to this setter, so DispSamplePlanInfo and
                // DispSamplePlanFolder both start an image load under the global busy indicator
                // just by assigning a plan.
                SetDispSamplePlanImage();
            }
        }

        /// <summary>
        /// 選択したサンプルプラン画像リストを取得/設定します
        /// </summary>
        public Dictionary<string, Tuple<BitmapImage, string, bool>> SamplePlanPhotoList
        {
            get
            {
                return _samplePlanPhotoList;
            }
            set
            {
                _samplePlanPhotoList = value;
                OnPropertyChanged(() => SamplePlanPhotoList);
            }
        }

        /// <summary>
        /// 画像ビューへの表示項目を取得/設定します
        /// </summary>
        public Dictionary<string, Tuple<BitmapImage, string, bool>> DispSamplePlanImage
        {
            get
            {
                return _dispSamplePlanImage;
            }
            set
            {
                _dispSamplePlanImage = value;
                OnPropertyChanged(() => DispSamplePlanImage);
            }
        }

        /// <summary>
        /// 画像ビューへの表示項目を取得/設定します
        /// </summary>
        public Dictionary<string, Tuple<BitmapImage, string, bool>> DispEditSamplePlanImage
        {
            get
            {
                return _dispEditSamplePlanImage;
            }
            set
            {
                _dispEditSamplePlanImage = value;
                OnPropertyChanged(() => DispEditSamplePlanImage);
            }
        }

        /// <summary>
        /// サンプルプランリストから検索したサンプルプランのIDを取得/設定します
        /// </summary>
        public string SearchSamplePlanID
        {
            get
            {
                return _searchSamplePlanID;
            }
            set
            {
                _searchSamplePlanID = value;
                OnPropertyChanged(() => SearchSamplePlanID);
            }
        }

        /// <summary>
        /// サンプルプランリストで選択した項目を取得/設定します
        /// </summary>
        public IList SelectedSamplePlanListItem
        {
            get
            {
                // Returns a new List of the dictionary's KeyValuePair entries each time, so
                // changing that list does not change the stored selection.
                return _selectedSamplePlanListItem.ToList();
            }
            set
            {
                _selectedSamplePlanListItem.Clear();
                // Each item of the incoming list is cast to KeyValuePair<string, Tuple<...>> by
                // the foreach, and a repeated key makes Add throw.
                foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> image in value)
                {
                    _selectedSamplePlanListItem.Add(image.Key, image.Value);
                }

                OnPropertyChanged(() => SelectedSamplePlanListItem);
            }
        }

        /// <summary>
        /// 編集中かどうかを判定します
        /// </summary>
        public bool IsEditing
        {
            get
            {
                // Pending work means any edited item or active batch value in the shown tree, or
                // any delete or move in the edit list; Save, Cancel and the add, delete, download
                // and close commands all test this.
                if (ExistsEditedItem())
                {
                    return true;
                }

                if (ExistsDeletedItem())
                {
                    return true;
                }

                if (ExistsMovedItem())
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// 選択アイテムが編集可能かを判定します
        /// </summary>
        public bool IsEditable
        {
            get
            {
                // Single-item check: the item's plan must be user-editable and, unless it is
                // itself the edited item, nothing else may be under edit.
                if (!CheckEditableItem(SelectedSamplePlanTreeItem))
                {
                    return false;
                }

                if (ExistsDeletedItem())
                {
                    return false;
                }

                // Only a pending folder move blocks editing here, while IsEditableAllSubItem is
                // blocked by a move of any kind.
                if (ExistsMovedFolderItem())
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// 選択アイテムの下層が編集可能かを判定します
        /// </summary>
        public bool IsEditableAllSubItem
        {
            get
            {
                // Checks the item and every descendant, so deleting or dragging a folder needs all
                // plans below it to be user-editable.
                if (!CheckEditableItem(SelectedSamplePlanTreeItem, true))
                {
                    return false;
                }

                if (ExistsDeletedItem())
                {
                    return false;
                }

                if (ExistsMovedItem())
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// 必須項目の入力がされているかを判定します
        /// </summary>
        public bool IsEnteredRequiredProperty
        {
            get
            {
                // Edited plans, not folders, need a FileName and a ServerPath; ServerPath is set
                // by RegistImageFile, so a new data item can only be saved once an image and PDF
                // were registered for it.
                var editItems = GetTreeItems(DispSamplePlanTreeList).Where(o => !o.IsFolder && o.IsEdited);

                if (editItems.Where(o => string.IsNullOrEmpty(o.SamplePlan.FileName)).Any())
                {
                    return false;
                }

                if (editItems.Where(o => string.IsNullOrEmpty(o.SamplePlan.ServerPath)).Any())
                {
                    return false;
                }

                // A public plan also needs an OutFolder, so IsPublic true with an empty OutFolder
                // keeps Save disabled.
                if (editItems.Where(o => o.SamplePlan.IsPublic && string.IsNullOrEmpty(o.SamplePlan.OutFolder)).Any())
                {
                    return false;
                }

                // Validation errors block saving on any edited item, folders included, whether
                // raised by the tree item or by its plan.
                if (GetTreeItems(DispSamplePlanTreeList).Where(o => o.IsEdited).Any(x => x.HasErrors || x.SamplePlan.HasErrors))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// フォルダを選択しているかを判定します
        /// </summary>
        public bool IsFolderSelected
        {
            get
            {
                return SelectedSamplePlanTreeItem != null && SelectedSamplePlanTreeItem.IsFolder;
            }
        }

        /// <summary>
        /// サンプルプラン情報の表示状態を取得/設定します
        /// </summary>
        public bool IsDispInfo
        {
            get
            {
                return _isDispInfo;
            }
            set
            {
                _isDispInfo = value;
                OnPropertyChanged(() => IsDispInfo);
                // Toggling between folder details and the image list reruns ReflectSamplePlanInfo
                // for the current selection at once.
                ReflectSamplePlanInfo();
            }
        }

        /// <summary>
        /// 表示サイズを取得/設定します
        /// </summary>
        public int ImageScale
        {
            get
            {
                return _imageScale;
            }
            set
            {
                _imageScale = value;
                OnPropertyChanged(() => ImageScale);
            }
        }

        /// <summary>
        /// プレビュー(社外)の表示状態を取得/設定します
        /// </summary>
        public bool IsDispPreviewOutFolder
        {
            get
            {
                return _isDispPreviewOutFolder;
            }
            set
            {
                _isDispPreviewOutFolder = value;
                OnPropertyChanged(() => IsDispPreviewOutFolder);
                // Swaps the bound tree between the InFolder and OutFolder trees; SetDispTree
                // ignores the flag for users who are not internal.
                SetDispTree();
            }
        }

        /// <summary>
        /// ダウンロード / プレビュー(社外) の表示状態を取得/設定します
        /// </summary>
        public bool VisibleInternalUserOnly
        {
            // False while no user info is loaded, otherwise the user's IsInternalUser result.
            get { return MainUtilVM.Instance.DpUserInfo != null && MainUtilVM.Instance.DpUserInfo.IsInternalUser(); }
        }

        /// <summary>
        /// サンプルプラン編集管理用リストを取得/設定します
        /// </summary>
        public List<SamplePlanEdit> SamplePlanEditList
        {
            get
            {
                // Recreated on demand so the Exists* checks and Add calls never meet null after
                // save or cancel reset the list.
                if (_samplePlanEditList == null)
                {
                    _samplePlanEditList = new List<SamplePlanEdit>();
                }

                return _samplePlanEditList;
            }

            set
            {
                _samplePlanEditList = value;
            }
        }
        #endregion プロパティ

        /// <summary>
        /// 呼び出し可能PDFファイル名
        /// </summary>
        public string SelectedPDFFile { get; set; }

        /// <summary>
        /// 表示メッセージ
        /// </summary>
        public string Message { get; set; }

        #region コマンド
        private UICommand _searchCommand;
        private UICommand _execRelatedApp;
        private UICommand _selectFileCommand;
        private UICommand _addFolderCommand;
        private UICommand _addDataCommand;
        private UICommand _deleteItemCommand;
        private UICommand _saveCommand;
        private UICommand _cancelCommand;
        private UICommand _imageRegistCommand;
        private UICommand _downloadCommand;
        private UICommand _closeCommand;
        #endregion コマンド

        /// <summary>
        /// 検索コマンド
        /// </summary>
        public UICommand SearchCommand
        {
            get
            {
                if (_searchCommand == null)
                {
                    // The action runs the Id search and the command is always enabled; its label
                    // comes from a shared resource.
                    _searchCommand = new UICommand(Lorvolin.LuminousPlanner.Properties.Resources.PROJECT_TREE_ADD,
                                           o => SearchSamplePlanList(),
                                           o => true);
                }

                return _searchCommand;
            }
        }

        /// <summary>
        /// 関連アプリケーション実行コマンド
        /// </summary>
        public UICommand ExecRelatedApp
        {
            get
            {
                if (_execRelatedApp == null)
                {
                    _execRelatedApp = new UICommand("Exec",
                                           o => 
                                           {
                                               // SelectedPDFFile is the last PDF path handed to a
                                               // preview load, a local file or the path returned by
                                               // the cloud fetch; the shell opens it with its
                                               // associated application.
                                               if(SelectedPDFFile != null)
                                               {
                                                   Logger.GetLogger().InfoFormat("サンプルプラン：PDF表示コマンド実行開始：{0}", SelectedPDFFile);
                                                   Process.Start(new ProcessStartInfo(SelectedPDFFile) { UseShellExecute = true });
                                                   Logger.GetLogger().Info("サンプルプラン：PDF表示コマンド実行終了");
                                               }
                                           },
                                           o => true);
                }

                return _execRelatedApp;
            }
        }

        /// <summary>
        /// ファイル選択コマンド
        /// </summary>
        public UICommand SelectFileCommand
        {
            get
            {
                if (_selectFileCommand == null)
                {
                    _selectFileCommand = new UICommand(Lorvolin.LuminousPlanner.Properties.Resources.MENU_OUTPUT_MENU_ALIGNMENT,
                                                       o =>
                                                       {
                                                           foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> pair in SelectedSamplePlanListItem)
                                                           {
                                                               // Each selected list entry is looked up by Id and
                                                               // selected in turn, so with several selected the
                                                               // last one stays selected, and each assignment
                                                               // reruns ReflectSamplePlanInfo.
                                                               SelectedSamplePlanTreeItem = SearchTreeItem(pair.Key);
                                                           }
                                                       },
                                                       o => true);
                }

                return _selectFileCommand;
            }
        }

        /// <summary>
        /// フォルダー追加コマンド
        /// </summary>
        public UICommand AddFolderCommand
        {
            get
            {
                if (_addFolderCommand == null)
                {
                    // Enabled only with no pending work and a folder selected; the new item is
                    // flagged edited, so through these commands a save carries at most one added
                    // item.
                    _addFolderCommand = new UICommand(Resources.LBL_CREATE_FOLDER,
                                                      o => AddNewFolder(),
                                                      o => !IsEditing && IsFolderSelected);
                }

                return _addFolderCommand;
            }
        }

        /// <summary>
        /// データ追加コマンド
        /// </summary>
        public UICommand AddDataCommand
        {
            get
            {
                if (_addDataCommand == null)
                {
                    _addDataCommand = new UICommand(Resources.LBL_CREATE_DATA,
                                                    o => AddNewData(),
                                                    o => !IsEditing && IsFolderSelected);
                }

                return _addDataCommand;
            }
        }

        /// <summary>
        /// 削除コマンド
        /// </summary>
        public UICommand DeleteItemCommand
        {
            get
            {
                if (_deleteItemCommand == null)
                {
                    // Requires no pending work and a fully editable subtree; the item leaves the
                    // shown tree at once and is recorded as a delete edit.
                    _deleteItemCommand = new UICommand(Resources.LBL_DELETE,
                                                       o => DeleteItemExecute(SelectedSamplePlanTreeItem),
                                                       o => !IsEditing && IsEditableAllSubItem);
                }

                return _deleteItemCommand;
            }
        }

        /// <summary>
        /// 保存コマンド
        /// </summary>
        public UICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // Needs pending work and all required fields; SaveIndexExecute wraps SaveIndex
                    // in the global busy indicator.
                    _saveCommand = new UICommand(Resources.LBL_SAVE,
                                                 async o => await SaveIndexExecute(),
                                                 o => IsEditing && IsEnteredRequiredProperty);
                }

                return _saveCommand;
            }
        }

        /// <summary>
        /// キャンセルコマンド
        /// </summary>
        public UICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // Cancel throws away every in-memory change by reloading the index.
                    _cancelCommand = new UICommand(Resources.LBL_CANCEL,
                                                   async o => await CancelIndex(),
                                                   o => IsEditing);
                }

                return _cancelCommand;
            }
        }

        /// <summary>
        /// 画像登録コマンド
        /// </summary>
        public UICommand ImageRegistCommand
        {
            get
            {
                if (_imageRegistCommand == null)
                {
                    // Always enabled; the registration acts on SelectedSamplePlanTreeItem.
                    _imageRegistCommand = new UICommand(Resources.LBL_IMAGE_REGIST,
                                                   o => ImageRegistExecute(),
                                                   o => true);
                }

                return _imageRegistCommand;
            }
        }

        /// <summary>
        /// ダウンロードコマンド
        /// </summary>
        public UICommand DownloadCommand
        {
            get
            {
                if (_downloadCommand == null)
                {
                    // Disabled while any edit is pending; the download reads SelectedSamplePlan.
                    _downloadCommand = new UICommand(Resources.LBL_DOWNLOAD_PLAN,
                                                        (o) => DownloadExecute(),
                                                        (o) => !IsEditing);
                }
                return _downloadCommand;
            }
        }

        /// <summary>
        /// 閉じるコマンド
        /// </summary>
        public UICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    // Disabled while anything is pending, so this command never closes the main
                    // window with unsaved edits.
                    _closeCommand = new UICommand(Resources.LBL_CLOSE,
                                                 o =>
                                                 {
                                                     Logger.GetLogger().Info("サンプルプラン：閉じるコマンド開始");
                                                     Application.Current.MainWindow.Close();
                                                     Logger.GetLogger().Info("サンプルプラン：閉じるコマンド終了");
                                                 },
                                                 o => !IsEditing);
                }

                return _closeCommand;
            }
        }

        /// <summary>
        /// サンプルプランタブが選択された場合、初期表示リストを作成する
        /// </summary>
        /// <returns></returns>
        public async void Selected()
        {
            // Only the first selection loads the index; later selections keep the existing trees
            // and any edits. As async void, the caller does not wait for the load.
            if (_samplePlanIndex == null)
            {
                await GetSamplePlanIndex();
            }
        }

        #region コマンド実処理
        /// <summary>
        /// フォルダの新規作成を実行します
        /// </summary>
        public void AddNewFolder()
        {
            Logger.GetLogger().Info("サンプルプラン：フォルダ作成コマンド開始");

            SamplePlanTree newItem = new SamplePlanTree(Resources.LBL_NEW_FOLDER, MainUtilVM.Instance.DpUserInfo);
            // The new folder goes under the selected item, which the command's CanExecute requires
            // to be a folder.
            SelectedSamplePlanTreeItem.AddChild(newItem, true, true);
            // IsEdited makes IsEditing true, which disables the add commands until save or cancel,
            // and lets UpdateFolderInfo pick this folder at save time.
            newItem.IsEdited = true;
            // Folder details are forced on before selecting, so the new folder opens in the folder
            // info panel rather than an image list.
            IsDispInfo = true;
            SelectedSamplePlanTreeItem = newItem;

            Logger.GetLogger().InfoFormat("サンプルプラン：フォルダ作成コマンド終了：{0}", newItem.Name);
        }

        /// <summary>
        /// データの新規作成を実行します
        /// </summary>
        public void AddNewData()
        {
            Logger.GetLogger().Info("サンプルプラン：データ作成コマンド開始");

            // This Id comes from the index as loaded; ReflectEditTreeItems issues a fresh one
            // after the save-time reload and renumbers edits that carried this one.
            string id = NewID();
            SamplePlanTree newItem = new SamplePlanTree(MainUtilVM.Instance.DpUserInfo, id);
            newItem.Name = Properties.Resources.LBL_NEW_IMAGE;
            SelectedSamplePlanTreeItem.AddChild(newItem, true, true);
            newItem.IsEdited = true;
            // The new item is found again by Id under the first displayed root and selected, which
            // opens its plan info.
            SelectedSamplePlanTreeItem = SearchTreeItem(newItem.SamplePlan.Id);

            Logger.GetLogger().InfoFormat("サンプルプラン：データ作コマンド成終了：{0}", newItem.Name);
        }

        /// <summary>
        /// 保存コマンドを実行します
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SaveIndexExecute()
        {
            Logger.GetLogger().Info("サンプルプラン：保存コマンド開始");

            var sw = Stopwatch.StartNew();
            // Cleared so that only a result set during SaveIndex, by ReflectEditTreeItems, is
            // shown afterwards.
            Message = null;

            // 処理中インジケータ表示開始
            var busyIndicator = new Lorvolin.LuminousPlanner.ViewModels.Common.DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = false,
            };
            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
            MainUtilVM.Instance.BeginGlobalBusy();

            bool isSuccess;
            try
            {
                isSuccess = await SaveIndex();
            }
            finally
            {
                // 処理中インジケータ表示終了
                MainUtilVM.Instance.EndGlobalBusy();
            }

            sw.Stop();
            // Shown only after the busy indicator has ended; Message is null when nothing was
            // applied or the save failed.
            if (Message != null)
            {
                MainUtilVM.Instance.ShowMessageBox(Message);
            }

            Logger.GetLogger().InfoFormat("サンプルプラン：保存コマンド終了：{0}", Message);

            return isSuccess;
        }

        /// <summary>
        /// サンプルプラン編集管理リストにある情報から情報を更新します
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SaveIndex()
        {
            // The try/finally makes sure the shared index is unlocked and IsSaving is cleared on
            // every exit path, including the early return after a failed lock.
            try
            {
                bool isSuccess = false;
                // While IsSaving is true, ReflectSamplePlanInfo returns at once, so selection
                // changes from the reload and rebuild do not start image loads.
                MainUtilVM.Instance.IsSaving = true;

                // When the lock fails, the save stops before any tree or file is changed; the
                // finally block still clears IsSaving and unlocks.
                if (!await _samplePlanIndex.LockIndex())
                {
                    MessageBox.Show(_samplePlanIndex.Message);
                    return false;
                }

                // Order matters: UpdateFolderInfo recomputes paths and flags children,
                // GetEditTreeItems turns every IsEdited flag into an edit, and only then does the
                // reload replace the tree and with it those flags.
                UpdateFolderInfo();
                GetEditTreeItems();
                // Fetches the latest index and rebuilds SamplePlanTreeList with selection and
                // expansion saved and restored; the recorded edits are then replayed onto that
                // fresh tree.
                await ReloadSamplePlanIndex();

                // False when any edit's target or destination is missing in the reloaded tree;
                // nothing is uploaded then.
                if (ReflectEditTreeItems())
                {
                    // Index.csv のバックアップ・更新・アップロード
                    var updateIndex = await UpdateIndexFile(SamplePlanTreeList.First());
                    if (updateIndex)
                    {
                        // Image and PDF files upload only after the index upload succeeded; a
                        // failure in either step clears Message so no result box appears.
                        updateIndex = await UploadImageFile(SamplePlanTreeList.First());
                    }

                    isSuccess = updateIndex;
                    if (!isSuccess)
                    {
                        Message = null;
                    }
                }
                else
                {
                    MessageBox.Show(Resources.ERROR_MSG_FAILED_REFLECT_EDITING_CONTENT);
                    Message = null;
                }

                // Unlocks on the normal path so a failure can be shown; the finally block unlocks
                // once more.
                if (!await _samplePlanIndex.UnlockIndex())
                {
                    MessageBox.Show(_samplePlanIndex.Message);
                }

                // Whether or not the save succeeded, the tree is rebuilt from _samplePlanIndex and
                // the edit list cleared, so edits that were not applied do not survive.
                CreateSamplePlanTreeList();
                RestoreSelectedState();
                MainUtilVM.Instance.IsEditing = false;
                SamplePlanEditList = null;
                CommandManager.InvalidateRequerySuggested();

                MainUtilVM.Instance.IsSaving = false;
                // IsSaving is cleared first so the preview load and ReflectSamplePlanInfo show the
                // restored selection.
                if (SelectedSamplePlanTreeItem != null && !SelectedSamplePlanTreeItem.IsFolder)
                {
                    await GetBitmapImageTreeItem(SelectedSamplePlanTreeItem);
                }

                ReflectSamplePlanInfo();

                return isSuccess;
            }
            finally
            {
                MainUtilVM.Instance.IsSaving = false;
                // 念のため Index のアンロックをかける
                await _samplePlanIndex.UnlockIndex();
            }
        }

        /// <summary>
        /// キャンセルコマンドを実行します
        /// </summary>
        public async Task<bool> CancelIndex()
        {
            Logger.GetLogger().Info("サンプルプラン：キャンセルコマンド開始");
            // 編集開始時の状態に戻す
            await ReloadSamplePlanIndex();
            // The reload rebuilds the trees from a fresh index and restores selection and
            // expansion, so every IsEdited flag and in-memory change is gone.
            MainUtilVM.Instance.IsEditing = false;
            SamplePlanEditList = null;
            CommandManager.InvalidateRequerySuggested();
            ReflectSamplePlanInfo();

            Logger.GetLogger().Info("サンプルプラン：キャンセルコマンド終了");
            return true;
        }

        /// <summary>
        /// 画像登録の処理を実行します
        /// </summary>
        public void ImageRegistExecute()
        {
            Logger.GetLogger().Info("サンプルプラン：画像登録コマンド開始");

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            ofd.Filter = Lorvolin.LuminousPlanner.Properties.Resources.DP_FILE_SAVE_FILTER;
            ofd.FilterIndex = 1;
            ofd.CheckPathExists = true;
            ofd.Multiselect = false;
            // ShowDialog returns false on cancel, and the command then ends without change.
            if (!ofd.ShowDialog().Value)
            {
                return;
            }

            string sourceFile = ofd.FileName;
            // Looks for a PDF with the same base name in the same folder, e.g. C:\work\a.png pairs
            // with C:\work\a.pdf.
            string sourcePdf = Path.Combine(Path.GetDirectoryName(sourceFile), Path.GetFileNameWithoutExtension(sourceFile) + ".pdf");
            if (!File.Exists(sourcePdf))
            {
                // Without a matching PDF the same dialog is reused with the PDF filter, starting
                // in the image's folder; cancelling it registers nothing.
                ofd.Filter = Resources.FILE_PDF_FILTER;
                ofd.FilterIndex = 1;
                ofd.CheckPathExists = true;
                ofd.Multiselect = false;
                ofd.InitialDirectory = Path.GetDirectoryName(sourceFile);
                ofd.FileName = null;
                if (!ofd.ShowDialog().Value)
                {
                    return;
                }

                sourcePdf = ofd.FileName;
            }

            // Copies both files into the local data folder and points the selected item at them;
            // the upload happens only at save time.
            RegistImageFile(sourceFile, sourcePdf, SelectedSamplePlanTreeItem);

            ReflectSamplePlanInfo();
            Logger.GetLogger().Info("サンプルプラン：画像登録コマンド終了");
        }

        /// <summary>
        /// ダウンロード実行
        /// </summary>
        private async void DownloadExecute()
        {
            Logger.GetLogger().InfoFormat("サンプルプラン：ダウンロードコマンド実行開始：{0}", SelectedSamplePlan.ServerPath);
            string serverFullPath = SelectedSamplePlan.ServerPath;
            string ext = Path.GetFileNameWithoutExtension(SelectedSamplePlan.FileName) + Path.GetExtension(serverFullPath);

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The suggested name joins the plan Id, the base of FileName and the server file's
            // extension, e.g. Id P1, FileName plan.pdf and a ServerPath ending .png give
            // P1_plan.png.
            sfd.FileName = string.Format("{0}_{1}", SelectedSamplePlan.Id, ext);
            sfd.Filter = Lorvolin.LuminousPlanner.Properties.Resources.DP_FILE_SAVE_FILTER;
            sfd.FilterIndex = 1;
            sfd.OverwritePrompt = true;
            sfd.CheckPathExists = true;
            if (!sfd.ShowDialog().Value)
            {
                return;
            }

            // 処理中ダイアログ
            var busyIndicator = new Lorvolin.LuminousPlanner.ViewModels.Common.DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = false,
            };
            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
            MainUtilVM.Instance.BeginGlobalBusy();
            try
            {
                VACloudEx vacloud = new VACloudEx();
                string serverPath = SamplePlanIndexVM.SAMPLE_PLAN_PATH + serverFullPath;
                // The server path is ServerPath prefixed with SAMPLE_PLAN_PATH; a false result
                // only shows a message, and the indicator still ends in finally.
                if (!await vacloud.GetFile(serverPath, sfd.FileName))
                {
                    MessageBox.Show(Resources.ERROR_MSG_FAILED_DOWNLOAD);
                }
            }
            finally
            {
                // 処理中インジケータ表示終了
                MainUtilVM.Instance.EndGlobalBusy();
            }

            Logger.GetLogger().InfoFormat("サンプルプラン：ダウンロードコマンド実行終了：{0}", sfd.FileName);
        }
        #endregion

        /// <summary>
        /// 子アイテムにフォルダが存在するならば、一括変更を行う。
        /// </summary>
        public void UpdateFolderInfo()
        {
            // Only the first edited folder in pre-order is processed; CheckEditableItem keeps
            // other items uneditable while an edit exists, so normally only one folder is flagged.
            var batchTreeItem = GetTreeItems(DispSamplePlanTreeList).Where(o => o.IsFolder && o.IsEdited).FirstOrDefault();
            if (batchTreeItem == null)
            {
                return;
            }

            // Paths are recomputed before the batch changes, so the batch runs over the folder's
            // children with their new paths.
            UpdateFolderPath(batchTreeItem);
            BatchChangeExecute(batchTreeItem);
            return;
        }

        #region サンプルプランリストの表示情報作成

        /// <summary>
        /// 画像一覧の表示を行う
        /// </summary>
        /// <param name="imageList"></param>
        /// <returns></returns>
        private async Task DispSamplePlanList(List<SamplePlanTree> imageList)
        {
            // The view switches before the images load, so the list panel shows while the busy
            // indicator runs.
            DispInfoViewType = InfoViewType.ImageList;
            await SearchImageSamplePlan(imageList);
        }

        /// <summary>
        /// 画像+ 画像情報の表示を行う
        /// </summary>
        private void DispSamplePlanInfo()
        {
            DispInfoViewType = InfoViewType.ImageInfo;
            SelectedSamplePlan = SelectedSamplePlanTreeItem.SamplePlan;
        }

        /// <summary>
        /// フォルダ情報の表示を行う
        /// </summary>
        private void DispSamplePlanFolder()
        {
            DispInfoViewType = InfoViewType.FolderInfo;
            // A folder's SamplePlan is its own index row or a synthesized one; assigning it starts
            // SetDispSamplePlanImage, which yields no image for a folder with neither ServerPath
            // nor local PDF.
            SelectedSamplePlan = SelectedSamplePlanTreeItem.SamplePlan;
        }

        /// <summary>
        /// treeItemが編集可能アイテム、子アイテムまですべて編集可能であるかを判定する
        /// </summary>
        /// <param name="item"></param>
        /// <param name="isCheckSubItem"></param>
        /// <returns></returns>
        private bool CheckEditableItem(object item, bool isCheckSubItem = false)
        {
            // For UI elements: a tree item's DataContext is a SamplePlanTree, while a list item's
            // is a KeyValuePair whose Key is a plan Id and is resolved back to a tree item;
            // anything else ends as null and is not editable.
            var target = item as FrameworkElement;
            if (target == null)
            {
                return false;
            }

            SamplePlanTree treeItem = null;
            if (target.DataContext is SamplePlanTree)
            {
                treeItem = target.DataContext as SamplePlanTree;
            }

            if (target.DataContext is KeyValuePair<string, Tuple<BitmapImage, string, bool>>)
            {
                var photo = (KeyValuePair<string, Tuple<BitmapImage, string, bool>>)target.DataContext;
                treeItem = SearchTreeItem(photo.Key);
            }

            return CheckEditableItem(treeItem, isCheckSubItem);
        }

        /// <summary>
        /// treeItemが編集可能アイテム、子アイテムまですべて編集可能であるかを判定する
        /// </summary>
        /// <param name="treeItem"></param>
        /// <param name="isCheckSubItem"></param>
        /// <returns></returns>
        private bool CheckEditableItem(SamplePlanTree treeItem, bool isCheckSubItem = false)
        {
            if (treeItem == null || treeItem.SamplePlan == null)
            {
                return false;
            }

            var checkItems = new List<SamplePlanTree>();
            if (isCheckSubItem)
            {
                // The subtree form checks the item and every descendant in pre-order.
                checkItems.AddRange(GetTreeItems(treeItem).ToList());
            }
            else
            {
                // The single form checks a copy of the item.
                checkItems.Add(new SamplePlanTree(treeItem));
            }

            foreach (var item in checkItems)
            {
                if (!item.SamplePlan.IsEditableUser)
                {
                    return false;
                }
            }

            // While any edit exists, only the already edited item stays editable; e.g. after
            // renaming folder A, selecting plan B gives false.
            if (!treeItem.IsEdited)
            {
                if (ExistsEditedItem())
                {
                    return false;
                }
            }

            // A pending folder edit blocks subtree actions unless a folder move is pending;
            // MoveExecute flags moved items as edited, and this exemption keeps that flag from
            // counting here.
            if (isCheckSubItem && !ExistsMovedFolderItem() && ExistsEditedFolderItem())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 編集中のアイテムが存在するかを判定する
        /// </summary>
        /// <returns></returns>
        private bool ExistsEditedItem()
        {
            if (DispSamplePlanTreeList != null)
            {
                var treeItems = GetTreeItems(DispSamplePlanTreeList).ToList();
                if (treeItems.Any(o => o.IsEdited))
                {
                    return true;
                }

                // Batch settings count as pending when checked with a value; the out-folder batch
                // counts on its flag alone.
                if (treeItems.Any(o => o.IsBatchChangeOpenDate && o.BatchChangeOpenDate.HasValue
                                    || o.IsBatchChangeExpirationDate && o.BatchChangeExpirationDate.HasValue
                                    || o.IsBatchChangeOutFolder))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 編集中のフォルダアイテムが存在するかを判定する
        /// </summary>
        /// <returns></returns>
        private bool ExistsEditedFolderItem()
        {
            if (DispSamplePlanTreeList != null)
            {
                var treeItems = GetTreeItems(DispSamplePlanTreeList).ToList();
                if (treeItems.Any(o => (o.IsEdited && o.IsFolder)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 編集作業により移動したアイテムが存在するかを判定する
        /// </summary>
        /// <returns></returns>
        private bool ExistsMovedItem()
        {
            // The list is created on demand, so this check also works right after save or cancel
            // reset it.
            return SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Move).Any();
        }

        /// <summary>
        /// 編集作業により移動したフォルダアイテムが存在するかを判定する
        /// </summary>
        /// <returns></returns>
        private bool ExistsMovedFolderItem()
        {
            return SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Move && o.IsFolder).Any();
        }

        /// <summary>
        /// 編集作業により削除したアイテムが存在するかを判定する
        /// </summary>
        /// <returns></returns>
        private bool ExistsDeletedItem()
        {
            return SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Delete).Any();
        }

        /// <summary>
        /// 検索一覧のビットマップイメージを作成する
        /// </summary>
        /// <param name="imageList"></param>
        /// <returns></returns>
        private async Task SearchImageSamplePlan(List<SamplePlanTree> imageList)
        {
            // 処理中インジケータ表示開始
            var busyIndicator = new Lorvolin.LuminousPlanner.ViewModels.Common.DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = true,
            };
            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
            MainUtilVM.Instance.BeginGlobalBusy();

            try
            {
                // Progress counts every entry, null ones included, so the bar reaches Maximum.
                busyIndicator.Maximum = imageList.Count;
                var resultList = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
                foreach (var image in imageList)
                {
                    busyIndicator.Value++;
                    if (image != null)
                    {
                        // Images load one after another; a missing image gives a null bitmap and a
                        // false loaded flag, and the entry is still listed.
                        var response = await GetBitmapImageTreeItem(image);
                        string key = image.SamplePlan.Id;
                        string fileName = image.SamplePlan.FileName;
                        bool isLoad = response != null;
                        Tuple<BitmapImage, string, bool> rItem = new Tuple<BitmapImage, string, bool>(response, fileName, isLoad);

                        // A repeated Id keeps its first entry.
                        if (!resultList.ContainsKey(key))
                        {
                            resultList.Add(key, rItem);
                        }
                    }
                }

                SamplePlanPhotoList = resultList;
                // Set true again for an empty result, e.g. a search with no match.
                IsNoDataSamplePlanList = false;
                if (SamplePlanPhotoList.Count == 0)
                {
                    IsNoDataSamplePlanList = true;
                }
            }
            finally
            {
                // 処理中インジケータ表示終了
                MainUtilVM.Instance.EndGlobalBusy();
            }
        }

        /// <summary>
        /// TreeItemから選択したIDのSamplePlanTreeを返す
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private SamplePlanTree SearchTreeItem(string id)
        {
            if (DispSamplePlanTreeList == null || string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Searches only under the first root of the shown tree and returns the first pre-order
            // item whose plan Id matches exactly.
            var items = GetTreeItems(DispSamplePlanTreeList.First()).Where(o => o.SamplePlan.Id == id);
            return items.FirstOrDefault();
        }

        /// <summary>
        /// 指定のアイテムが含まれる親フォルダも展開するよう状態を変更する
        /// </summary>
        /// <param name="treeItem"></param>
        private void ExpandTreeItem(SamplePlanTree treeItem)
        {
            treeItem.IsSelected = true;
            var parent = treeItem.Parent;
            // Walks Parent up to the root, expanding each folder so the selected item is visible.
            for (; parent != null; parent = parent.Parent)
            {
                parent.IsExpanded = true;
            }
        }

        /// <summary>
        /// 現在の情報を保持する
        /// </summary>
        private void SaveSelectedState()
        {
            // A copy is kept because the reload replaces every tree item; only values from the
            // copy are used to find the counterpart.
            _keepSelectTreeItem = new SamplePlanTree(SelectedSamplePlanTreeItem);
            var items = GetTreeItems(DispSamplePlanTreeList);
            _keepExpandedList = items.Where(o => o.IsExpanded).Select(f => f.FullPath).ToList();
        }

        /// <summary>
        /// キープしていた状態を復元する
        /// </summary>
        private void RestoreSelectedState()
        {
            var items = GetTreeItems(DispSamplePlanTreeList);
            SamplePlanTree selectItem = null;
            if (_keepSelectTreeItem.IsFolder)
            {
                // Folders are matched by Name and FullPath, plans by Id.
                selectItem = items.Where(o => o.Name == _keepSelectTreeItem.Name && o.FullPath == _keepSelectTreeItem.FullPath).FirstOrDefault();
            }
            else
            {
                selectItem = items.Where(o => o.SamplePlan.Id == _keepSelectTreeItem.SamplePlan.Id).FirstOrDefault();
            }

            // May be null when the item no longer exists; the setter still runs and
            // ReflectSamplePlanInfo then stops at its null check.
            SelectedSamplePlanTreeItem = selectItem;
            foreach (var item in items)
            {
                // Folders are expanded again when their FullPath equals a saved one.
                if (_keepExpandedList.Contains(item.FullPath))
                {
                    item.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// パスからBitmapImageを作成する
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private async Task<BitmapImage> GetBitmapImageFile(string filePath)
        {
            var response = new BitmapImage();
            var fileName = Path.GetFileName(filePath);
            // The extension test is case-sensitive, so only a lowercase .pdf goes through the PDF
            // path; any other file is decoded as an image.
            if(Path.GetExtension(filePath) == ".pdf")
            {
                // PdfToImage uses the Windows.Data.Pdf API, which needs Windows 10 or later; older
                // systems get the packaged fallback image.
                if (Lorvolin.LuminousPlanner.Common.LpCommonUtil.IsWindows10orLater())
                {
                    response = await PdfToImage(filePath);
                }
                else
                {
                    response.BeginInit();
                    // OnLoad reads the whole image at EndInit, so the file is not held open;
                    // Freeze makes the bitmap immutable and usable from other threads.
                    response.CacheOption = BitmapCacheOption.OnLoad;
                    response.UriSource = new Uri("pack://application:,,,/WebDAVUtil;component/Resources/DpNoImage1.png");
                    response.EndInit();
                    response.Freeze();
                }
                // Remembered for ExecRelatedApp even when only the fallback image is shown.
                SelectedPDFFile = filePath;
            }
            else
            {
                response.BeginInit();
                response.CacheOption = BitmapCacheOption.OnLoad;
                response.UriSource = new Uri(filePath);
                response.EndInit();
                response.Freeze();
            }
            return response;
        }

        private async Task<BitmapImage> GetVACloudBitmapImageUrl(string url)
        {
            var vacloud = new VACloud();
            // GetAsync returns a path to the fetched file, or null; on null the fallback
            // resource's pack URI goes through the image branch below.
            string path = await vacloud.GetAsync(url, false);
            if (path == null)
            {
                path = "pack://application:,,,/WebDAVUtil;component/Resources/DpNoImage1.png";
            }

            var response = new BitmapImage();
            var fileName = Path.GetFileName(path);
            if (Path.GetExtension(path) == ".pdf")
            {
                if (Lorvolin.LuminousPlanner.Common.LpCommonUtil.IsWindows10orLater())
                {
                    response = await PdfToImage(path);
                }
                else
                {
                    response.BeginInit();
                    response.CacheOption = BitmapCacheOption.OnLoad;
                    response.UriSource = new Uri("pack://application:,,,/WebDAVUtil;component/Resources/DpNoImage1.png");
                    response.EndInit();
                    response.Freeze();
                }
                SelectedPDFFile = path;
            }
            else
            {
                response.BeginInit();
                response.CacheOption = BitmapCacheOption.OnLoad;
                response.UriSource = new Uri(path);
                response.EndInit();
                response.Freeze();
            }
            return response;
        }
        
        /// <summary>
        /// PDFファイルのコンバート
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private async Task<BitmapImage> PdfToImage(string file)
        {
            StorageFile sFile = null;
            PdfDocument targetPdf = null;

            if (file != null)
            {
                try
                {
                    // A load failure is logged and leaves targetPdf null, so the fallback bitmap
                    // is returned instead of an exception.
                    sFile = await StorageFile.GetFileFromPathAsync(file);
                    targetPdf = await PdfDocument.LoadFromFileAsync(sFile);
                }
                catch (Exception ex)
                {
                    // PDF不正ファイル？　→　オンライン上に空のサンプルプランが作成されている
                    Logger.GetLogger().Error(string.Format("PDFファイルの読み込みに失敗しました({0})", file));
                }
            }

            if (targetPdf != null)
            {
                // Only the first page is rendered, and the page object is disposed by the using
                // block.
                using (var device = targetPdf.GetPage(0))
                {
                    var response = new BitmapImage();
                    var stream = new InMemoryRandomAccessStream();
                    try
                    {
                        // Renders into an in-memory stream and decodes it with OnLoad, so the
                        // bitmap holds its pixels before finally disposes the stream.
                        await device.RenderToStreamAsync(stream);
                        response.BeginInit();
                        response.CacheOption = BitmapCacheOption.OnLoad;
                        response.StreamSource = stream.AsStream();
                        response.EndInit();
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                    stream = null;
                    return response;
                }
            }
            else
            {
                // Returned when the path is null or the PDF could not be opened.
                return new BitmapImage(new Uri("pack://application:,,,/WebDAVUtil;component/Resources/DpNoImage1.png"));
            }
        }

        /// <summary>
        /// 画像ファイルをクラウドにアップロードする
        /// </summary>
        /// <param name="topItem"></param>
        /// <returns></returns>
        private async Task<bool> UploadImageFile(SamplePlanTree topItem)
        {
            VACloudEx vaCloud = new VACloudEx();
            // Uploads only items with LocalImageFile set, which RegistImageFile does, walking from
            // topItem in pre-order.
            var upItems = GetTreeItems(topItem).ToList().Where(o => !string.IsNullOrEmpty(o.LocalImageFile));
            foreach (var item in upItems)
            {
                string localFile = item.LocalImageFile;
                string url = SamplePlanIndexVM.SAMPLE_PLAN_PATH + item.SamplePlan.ServerPath;

                // ディレクトリ作成
                var folderLevel = item.SamplePlan.GetFolderLevel();
                // Creates each missing folder level in turn, e.g. levels A and B check
                // SAMPLE_PLAN_PATH + A/ and then + A/B/.
                string dir = SamplePlanIndexVM.SAMPLE_PLAN_PATH;
                foreach (var sub in folderLevel)
                {
                    dir = dir + sub + "/";
                    if (!await vaCloud.Exists(dir))
                    {
                        await vaCloud.MkDir(dir);
                    }
                }

                // アップロード
                if (await vaCloud.Exists(url))
                {
                    // An existing file at the target is removed first, so the upload replaces it.
                    await vaCloud.RemoveFile(url);
                }

                var re = SamplePlanIndexVM.SAMPLE_PLAN + item.SamplePlan.ServerPath;
                // Put takes the SAMPLE_PLAN form of the path while Exists and RemoveFile take the
                // SAMPLE_PLAN_PATH form; the first failed upload returns false and leaves earlier
                // items uploaded.
                if (!await vaCloud.PutAsync(re, localFile))
                {
                    return false;
                }

                // Dispの画像ファイルにはPDFを登録しているため、割り込んで画像を削除しておく
                string pdfUrl = url.Replace(Path.GetExtension(url), ".pdf");
                // The PDF's path is the image path with the extension swapped, e.g.
                // ABCD/EF/ABCDEF99-2.png gives ABCD/EF/ABCDEF99-2.pdf; Replace changes every
                // occurrence of the extension text.
                if (await vaCloud.Exists(pdfUrl))
                {
                    await vaCloud.RemoveFile(pdfUrl);
                }

                string local = item.LocalPdfFile;
                string relative = re.Replace(Path.GetExtension(re), ".pdf");
                if (!await vaCloud.PutAsync(relative, local))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 選択しているサンプルプラン情報を画面に反映する
        /// </summary>
        /// <returns></returns>
        private async void ReflectSamplePlanInfo()
        {
            // As async void, callers such as property setters carry on before any image list
            // finishes loading.
            if (MainUtilVM.Instance.IsSaving)
            {
                return;
            }

            var treeItem = SelectedSamplePlanTreeItem;
            if (treeItem == null)
            {
                return;
            }

            // ツリーの該当個所を展開する
            ExpandTreeItem(treeItem);
            // An item with no plan or an empty Id counts as a folder; folder rows in the index
            // have an empty Id.
            if (treeItem.SamplePlan == null || string.IsNullOrEmpty(treeItem.SamplePlan.Id))
            {
                // Index情報
                if (IsDispInfo)
                {
                    DispSamplePlanFolder();
                }
                else
                {
                    var dispList = new List<SamplePlanTree>();
                    // Only direct children with a plan Id are listed; plans inside subfolders are
                    // not.
                    var treeItemList = treeItem.Children.Where(o => o.SamplePlan != null && !string.IsNullOrEmpty(o.SamplePlan.Id));
                    foreach (var item in treeItemList)
                    {
                        dispList.Add(item);
                    }

                    await DispSamplePlanList(dispList);
                }
            }
            else
            {
                DispSamplePlanInfo();
            }
            
            // Editability depends on the selection, so both are re-notified after every selection
            // change.
            OnPropertyChanged(() => IsEditable);
            OnPropertyChanged(() => IsEditableAllSubItem);
        }

        /// <summary>
        /// 画像ビューへの表示項目を設定する（検索とは別処理）
        /// </summary>
        private async void SetDispSamplePlanImage()
        {
            // 処理中インジケータ表示開始
            var busyIndicator = new Lorvolin.LuminousPlanner.ViewModels.Common.DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = true,
            };
            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
            MainUtilVM.Instance.BeginGlobalBusy();

            try
            {
                var resultList = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
                // Loads from SelectedSamplePlanTreeItem rather than SelectedSamplePlan; both are
                // the same item when set through DispSamplePlanInfo or DispSamplePlanFolder.
                var response = await GetBitmapImageTreeItem(SelectedSamplePlanTreeItem);
                if (response == null)
                {
                    // Null clears the preview, e.g. for a folder or a new item without files.
                    DispSamplePlanImage = null;
                    return;
                }

                string key = SelectedSamplePlan.Id;
                string fileName = SelectedSamplePlan.FileName;
                bool isLoad = response != null;
                Tuple<BitmapImage, string, bool> rItem = new Tuple<BitmapImage, string, bool>(response, fileName, isLoad);
                if (!resultList.ContainsKey(key))
                {
                    resultList.Add(key, rItem);
                }

                DispSamplePlanImage = resultList;
            }
            finally
            {
                // 処理中インジケータ表示終了
                MainUtilVM.Instance.EndGlobalBusy();
            }
        }

        /// <summary>
        /// 選択したツリーアイテムのPDFファイルを取得する
        /// </summary>
        /// <param name="treeItem"></param>
        /// <returns></returns>
        private async Task<BitmapImage> GetBitmapImageTreeItem(SamplePlanTree treeItem)
        {
            // Returns null only when there is neither a server path nor a local PDF.
            if ((treeItem.SamplePlan == null || string.IsNullOrEmpty(treeItem.SamplePlan.ServerPath)) && string.IsNullOrEmpty(treeItem.LocalPdfFile))
            {
                return null;
            }

            // A locally registered PDF takes precedence over the server copy, so unsaved
            // registrations preview from disk.
            if (string.IsNullOrEmpty(treeItem.LocalPdfFile))
            {
                string vacloudPath = _samplePlanIndex.GetPdfUrl(treeItem.SamplePlan);
                return await GetVACloudBitmapImageUrl(vacloudPath);
            }

            return await GetBitmapImageFile(treeItem.LocalPdfFile);
        }
        #endregion

        #region 編集処理
        /// <summary>
        /// 画像ファイルと情報ファイルの削除を実行する
        /// </summary>
        /// <param name="treeItem"></param>
        private void DeleteItemExecute(SamplePlanTree treeItem)
        {
            Logger.GetLogger().InfoFormat("サンプルプラン：削除コマンド実行開始：{0}", treeItem.Name);
            // Removing from the parent takes the item out of the shown tree at once; a root has no
            // parent and stays.
            var parent = treeItem.Parent;
            if (parent != null)
            {
                parent.Children.Remove(treeItem);
            }

            SamplePlanEdit edit = new SamplePlanEdit();
            // The recorded data lets ReflectEditTreeItems find the item again in the reloaded
            // tree, by path and name for folders and by Id for plans.
            edit.SetDeleteData(treeItem);
            SamplePlanEditList.Add(edit);
            // MainUtilVM's IsEditing flag is set here and cleared by save or cancel.
            MainUtilVM.Instance.IsEditing = true;

            OnPropertyChanged(() => IsEditable);
            OnPropertyChanged(() => IsEditableAllSubItem);
            Logger.GetLogger().Info("サンプルプラン：削除コマンド実行終了");
        }

        /// <summary>
        /// 移動を実行する
        /// </summary>
        /// <param name="dragItem"></param>
        /// <param name="dropItem"></param>
        private void MoveExecute(SamplePlanTree dragItem, SamplePlanTree dropItem)
        {
            // Dropping on the current parent or on the item itself records nothing.
            if (dragItem.Parent == dropItem || dragItem == dropItem)
            {
                return;
            }

            var edit = new SamplePlanEdit();
            // Recorded before detaching, while dragItem still has its original Parent.
            edit.SetMoveData(dragItem, dropItem);
            SamplePlanEditList.Add(edit);

            // 元の位置から削除
            dragItem.Parent.Children.Remove(dragItem);

            // 移動先の場所に追加 (ソートする)
            dropItem.AddChild(dragItem, true, true);
            // IsMoveItem keeps UpdateFolderPath from also recording a rename for this folder, and
            // IsEdited makes GetEditTreeItems emit an update for it.
            dragItem.IsMoveItem = true;
            dragItem.IsEdited = true;
            dropItem.IsExpanded = true;

            MainUtilVM.Instance.IsEditing = true;

            OnPropertyChanged(() => IsEditable);
            OnPropertyChanged(() => IsEditableAllSubItem);
        }

        /// <summary>
        /// IDによる検索を実行する
        /// </summary>
        private async void SearchSamplePlanList()
        {
            Logger.GetLogger().InfoFormat("サンプルプラン：検索コマンド実行開始：{0}", SearchSamplePlanID);
            // Searches every root of the shown tree, unlike SearchTreeItem.
            var treeItemList = GetTreeItems(DispSamplePlanTreeList).Where(o => o.SamplePlan != null && !string.IsNullOrEmpty(o.SamplePlan.Id)).ToList();
            var resultList = new List<SamplePlanTree>();
            if (!string.IsNullOrWhiteSpace(SearchSamplePlanID))
            {
                // Match is exact but case-insensitive, e.g. searching abc finds Id ABC; a blank
                // search leaves the result empty.
                resultList = treeItemList.Where(o => o.SamplePlan.Id.ToLower() == SearchSamplePlanID.ToLower()).ToList();
            }

            // Exactly one match loads its image and selects it, opening its info view; zero or
            // several matches show the list, where an empty one shows the no-data state.
            if (resultList.Count == 1)
            {
                await SearchImageSamplePlan(resultList);
                SelectedSamplePlanTreeItem = resultList.First();
            }
            else
            {
                await DispSamplePlanList(resultList);
            }
            Logger.GetLogger().Info("サンプルプラン：検索コマンド実行終了");
        }
        #endregion

        #region ツリーアイテム操作
        /// <summary>
        /// サンプルプランツリーアイテムからツリーをキャッシュする（再帰処理）
        /// </summary>
        /// <param name="treeList"></param>
        /// <returns></returns>
        private IEnumerable<SamplePlanTree> GetTreeItems(ObservableCollection<SamplePlanTree> treeList)
        {
            // Lazy pre-order walk, each item before its descendants. Callers that change Children
            // while walking call ToList first, because an ObservableCollection enumerator fails
            // once its collection changes.
            foreach (var child in treeList)
            {
                yield return child;

                foreach (var c in GetTreeItems(child.Children))
                {
                    yield return c;
                }
            }
        }
        private IEnumerable<SamplePlanTree> GetTreeItems(SamplePlanTree treeItem)
        {
            // This overload yields the starting item itself first.
            yield return treeItem;

            foreach (var child in treeItem.Children)
            {
                foreach (var c in GetTreeItems(child))
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// コレクションからSamplePlanのみピックアップする
        /// </summary>
        /// <param name="treeItem"></param>
        /// <returns></returns>
        private IEnumerable<SamplePlanVM> GetTreeImages(SamplePlanTree treeItem)
        {
            // Items without a plan are skipped but their children are still visited, in the same
            // pre-order that UpdateIndexFile passes to ReplaceItems.
            if (treeItem.SamplePlan != null)
            {
                yield return treeItem.SamplePlan;
            }

            foreach (var child in treeItem.Children)
            {
                foreach (var c in GetTreeImages(child))
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// 編集されたアイテムを編集情報視クションに保持する
        /// </summary>
        private void GetEditTreeItems()
        {
            // Runs before the reload; each edited item, including children flagged by
            // UpdateFolderPath and moved items, becomes one edit: Add for new items, Update
            // otherwise.
            var editItems = GetTreeItems(DispSamplePlanTreeList).Where(o => o.IsEdited).ToList();
            foreach (var item in editItems)
            {
                var edit = new SamplePlanEdit();
                if (item.IsNewItem)
                {
                    edit.SetAddData(item);
                }
                else
                {
                    edit.SetUpdateData(item);
                }

                if (MainUtilVM.Instance.DpUserInfo.IsInternalUser())
                {
                    // For internal users a non-public plan is saved with an empty OutFolder, which
                    // FormatFolderPath turns into null, leaving it out of the OutFolder tree.
                    if (!item.SamplePlan.IsPublic)
                    {
                        edit.NewTreeItem.SamplePlan.OutFolder = string.Empty;
                    }
                }

                SamplePlanEditList.Add(edit);
            }
        }

        /// <summary>
        /// TreeListに編集情報を反映する
        /// </summary>
        /// <returns></returns>
        private bool ReflectEditTreeItems()
        {
            GetTreeImages(SamplePlanTreeList.First());
            SamplePlanTree deleteItem;
            // Snapshot of the reloaded tree taken before deletions; later phases take a fresh
            // snapshot after structural changes.
            var currentList = GetTreeItems(SamplePlanTreeList.First()).ToList();

            // TreeListから削除
            foreach (var edit in SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Delete))
            {
                // Phases run delete, add, move, update; the first target not found returns false
                // with earlier changes already applied to the in-memory tree.
                if (edit.IsFolder)
                {
                    deleteItem = currentList.Where(o => o.FullPath == edit.TargetFullPath && o.Name == edit.TargetName).FirstOrDefault();
                }
                else
                {
                    deleteItem = currentList.Where(o => o.SamplePlan.Id == edit.NewTreeItem.SamplePlan.Id).FirstOrDefault();
                }

                if (deleteItem != null)
                {
                    var deleteItemParent = deleteItem.Parent;
                    if (deleteItemParent != null)
                    {
                        deleteItemParent.Children.Remove(deleteItem);
                        // Message keeps only the first applied change, so with a delete and an
                        // update in one save only the delete is reported.
                        if (Message == null)
                        {
                            if (edit.IsFolder)
                            {
                                Message = string.Format(Resources.MSG_RESULT_DELETE_FOLDER, edit.TargetName);
                            }
                            else
                            {
                                Message = string.Format(Resources.MSG_RESULT_DELETE_DATA, edit.NewTreeItem.SamplePlan.FileName);
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // TreeListに追加
            foreach (var edit in SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Add))
            {
                SamplePlanTree addItem;
                if (edit.IsFolder)
                {
                    // A new folder's parent is found by DispFolder; a new plan's folder by a
                    // FullPath equal to the plan's DispFolder.
                    addItem = currentList.Where(o => o.IsFolder && o.DispFolder == edit.TargetParentFullPath).FirstOrDefault();
                }
                else
                {
                    addItem = currentList.Where(o => o.IsFolder && o.FullPath == edit.NewTreeItem.DispFolder).FirstOrDefault();

                    // SamplePlanを重複しないようにIDを修正する
                    var oldID = edit.NewTreeItem.SamplePlan.Id;
                    // The Id is reissued from the index just reloaded, not the one loaded when the
                    // item was created.
                    edit.NewTreeItem.SamplePlan.Id = NewID();

                    // SamplePlanのサーバパスを修正する
                    var newFilePath = edit.NewTreeItem.SamplePlan.Id.Substring(0, 4) + @"/" + edit.NewTreeItem.SamplePlan.Id.Substring(4, 2);
                    // ServerPath is rebuilt from the new Id: its first four characters, the next
                    // two, then Id-ServerEdaNo with the old extension, e.g. Id ABCDEF99, EdaNo 2
                    // and .png give ABCD/EF/ABCDEF99-2.png; an Id under six characters makes
                    // Substring throw.
                    var newFileName = string.Format("{0}-{1}{2}", edit.NewTreeItem.SamplePlan.Id, edit.NewTreeItem.ServerEdaNo, Path.GetExtension(edit.NewTreeItem.SamplePlan.ServerPath));
                    edit.NewTreeItem.SamplePlan.ServerPath = newFilePath + @"/" + newFileName;

                    // TreeItemのFullPathも修正する
                    edit.NewTreeItem.FullPath = edit.TargetParentFullPath + edit.NewTreeItem.SamplePlan.FileName + @"/";
                    // FullPath is the parent path plus FileName and a slash, and Name follows
                    // FileName.
                    edit.NewTreeItem.Name = edit.NewTreeItem.SamplePlan.FileName;

                    // 修正されたIDを他の編集情報に反映する
                    if (edit.NewTreeItem.SamplePlan.Id != oldID)
                    {
                        // Other edits that carried the old Id, such as an update of the same plan,
                        // are given the new one.
                        var chainEdits = SamplePlanEditList.Where(o => o.NewTreeItem.SamplePlan.Id == oldID);
                        foreach (var chain in chainEdits)
                        {
                            chain.NewTreeItem.SamplePlan.Id = edit.NewTreeItem.SamplePlan.Id;
                        }
                        // The saved selection is changed too when it is this plan, so
                        // RestoreSelectedState can reselect the renumbered plan.
                        if (_keepSelectTreeItem.SamplePlan.Id == oldID)
                        {
                            _keepSelectTreeItem.SamplePlan.Id = edit.NewTreeItem.SamplePlan.Id;
                        }
                    }
                }

                if (addItem != null)
                {
                    // A copy of the edit's item is inserted, so the edit list and the tree do not
                    // share a tree item.
                    var newItem = new SamplePlanTree(edit.NewTreeItem);
                    addItem.AddChild(newItem, true, true);
                    if (Message == null)
                    {
                        if (edit.IsFolder)
                        {
                            Message = string.Format(Resources.MSG_RESULT_ADD_FOLDER, edit.NewTreeItem.Name);
                        }
                        else
                        {
                            Message = string.Format(Resources.MSG_RESULT_ADD_DATA, edit.NewTreeItem.SamplePlan.FileName);
                            if (!string.IsNullOrEmpty(edit.NewTreeItem.SourceImageFileName))
                            {
                                Message = Message + Environment.NewLine + string.Format(Resources.MSG_RESULT_REGIST_SOURCE_FILE, edit.NewTreeItem.SourceImageFileName);
                            }

                            if (!string.IsNullOrEmpty(edit.NewTreeItem.SourcePdfFileName))
                            {
                                Message = Message + Environment.NewLine + string.Format(Resources.MSG_RESULT_REGIST_SOURCE_FILE, edit.NewTreeItem.SourcePdfFileName);
                            }
                        }
                    }
                }
                else
                {
                    return false;
                }
            }

            // TreeListを移動
            currentList = GetTreeItems(SamplePlanTreeList.First()).ToList();
            // Re-snapshotted so items added above can be found as move sources or destinations.
            foreach (var edit in SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Move))
            {
                SamplePlanTree moveItem;
                if (edit.IsFolder)
                {
                    // A moved folder is found by its DispFolder; the destination by FullPath and
                    // Name.
                    moveItem = currentList.Where(o => o.IsFolder && o.DispFolder == edit.TargetFullPath).FirstOrDefault();
                }
                else
                {
                    moveItem = currentList.Where(o => o.SamplePlan.Id == edit.NewTreeItem.SamplePlan.Id).FirstOrDefault();
                }

                if (moveItem != null)
                {
                    var savePlaceItem = currentList.Where(o => o.FullPath == edit.NewFullPath && o.Name == edit.NewName).FirstOrDefault();

                    // 移動先の場所に追加 (ソートする)
                    if (savePlaceItem != null)
                    {
                        // The item is detached from its old parent before AddChild places it under
                        // the destination.
                        moveItem.Parent.Children.Remove(moveItem);
                        savePlaceItem.AddChild(moveItem, true, true);
                        if (Message == null)
                        {
                            if (edit.IsFolder)
                            {
                                Message = string.Format(Resources.MSG_RESULT_MOVE_FOLDER, moveItem.Name);
                            }
                            else
                            {
                                Message = string.Format(Resources.MSG_RESULT_MOVE_DATA, moveItem.SamplePlan.FileName);
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // TreeListを更新
            currentList = GetTreeItems(SamplePlanTreeList.First()).ToList();
            // Re-snapshotted so updates reach items in their moved or added positions.
            foreach (var edit in SamplePlanEditList.Where(o => o.Type == SamplePlanEdit.EditType.Update))
            {
                SamplePlanTree editItem;
                if (edit.IsFolder)
                {
                    editItem = currentList.Where(o => o.IsFolder && o.DispFolder == edit.TargetFullPath).FirstOrDefault();
                }
                else
                {
                    editItem = currentList.Where(o => o.SamplePlan.Id == edit.NewTreeItem.SamplePlan.Id).FirstOrDefault();
                }

                if (editItem != null)
                {
                    // Copy overwrites the reloaded item with the edited values.
                    editItem.Copy(edit.NewTreeItem);
                    if (Message == null)
                    {
                        if (edit.IsFolder)
                        {
                            Message = string.Format(Resources.MSG_RESULT_EDIT_FOLDER, edit.NewTreeItem.Name);
                        }
                        else
                        {
                            Message = string.Format(Resources.MSG_RESULT_EDIT_DATA, edit.NewTreeItem.SamplePlan.FileName);
                            if (!string.IsNullOrEmpty(edit.NewTreeItem.SourceImageFileName))
                            {
                                Message = Message + Environment.NewLine + string.Format(Resources.MSG_RESULT_REGIST_SOURCE_FILE, edit.NewTreeItem.SourceImageFileName);
                            }

                            if (!string.IsNullOrEmpty(edit.NewTreeItem.SourcePdfFileName))
                            {
                                Message = Message + Environment.NewLine + string.Format(Resources.MSG_RESULT_REGIST_SOURCE_FILE, edit.NewTreeItem.SourcePdfFileName);
                            }
                        }
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 画像ファイルを管理対象として登録する
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <param name="sourcePdf"></param>
        /// <param name="treeItem"></param>
        private void RegistImageFile(string sourceFile, string sourcePdf, SamplePlanTree treeItem)
        {
            // -1 marks an item with no EdaNo yet, and both numbers come from the index. Later
            // registrations only raise LocalEdaNo, e.g. Server 3, Local 3 becomes Local 4, giving
            // local file Id-4 but server file Id-3.
            if (treeItem.ServerEdaNo == -1)
            {
                treeItem.ServerEdaNo = _samplePlanIndex.NewEdaNo(treeItem.SamplePlan);
                treeItem.LocalEdaNo = treeItem.ServerEdaNo;
            }
            else
            {
                treeItem.LocalEdaNo = ++treeItem.LocalEdaNo;
            }

            string localFileName = string.Format("{0}-{1}{2}", treeItem.SamplePlan.Id, treeItem.LocalEdaNo, Path.GetExtension(sourceFile));
            string serverFileName = string.Format("{0}-{1}{2}", treeItem.SamplePlan.Id, treeItem.ServerEdaNo, Path.GetExtension(sourceFile));
            var folderLevel = treeItem.SamplePlan.GetFolderLevel();
            // Local copies go under DataDirectory, then SAMPLE_PLAN, then the folder levels joined
            // by '/', created when missing.
            string localDirPath = Path.Combine(MainUtilVM.Instance.DataDirectory, SamplePlanIndexVM.SAMPLE_PLAN);
            string serverDirPath = string.Join(@"/", folderLevel);
            string fullDir = Path.Combine(localDirPath, serverDirPath);
            if (!Directory.Exists(fullDir))
            {
                Directory.CreateDirectory(fullDir);
            }

            string localImageFile = Path.Combine(fullDir, localFileName);
            // Both copies overwrite existing files; the PDF takes the local image's base name,
            // e.g. Id-4.png and Id-4.pdf.
            File.Copy(sourceFile, localImageFile, true);
            string localPdfFile = Path.Combine(Path.GetDirectoryName(localImageFile), Path.GetFileNameWithoutExtension(localImageFile) + ".pdf");
            File.Copy(sourcePdf, localPdfFile, true);

            FileAttributes attr = File.GetAttributes(localImageFile);
            if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                // XOR clears ReadOnly here because the bit was just found set; a read-only
                // destination would make a later overwriting File.Copy fail.
                File.SetAttributes(localImageFile, attr ^ FileAttributes.ReadOnly);
            }

            FileAttributes attrpdf = File.GetAttributes(localPdfFile);
            if ((attrpdf & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(localPdfFile, attrpdf ^ FileAttributes.ReadOnly);
            }

            // ServerPath uses the server EdaNo, so repeated registrations before a save all target
            // the same server file.
            treeItem.SamplePlan.ServerPath = serverDirPath + @"/" + serverFileName;
            treeItem.LocalImageFile = localImageFile;
            treeItem.LocalPdfFile = localPdfFile;
            treeItem.SourceImageFileName = Path.GetFileName(sourceFile);
            treeItem.SourcePdfFileName = Path.GetFileName(sourcePdf);

            if (string.IsNullOrEmpty(treeItem.SamplePlan.FileName))
            {
                // FileName falls back to the source file's name only when it is still empty.
                treeItem.SamplePlan.FileName = Path.GetFileName(sourceFile);
            }
        }
        #endregion

        #region バッチ変更
        /// <summary>
        /// 一括変更処理を実行する
        /// </summary>
        /// <param name="treeItem"></param>
        private void BatchChangeExecute(SamplePlanTree treeItem)
        {
            // 社外公開開始日
            if (treeItem.IsBatchChangeOpenDate)
            {
                // 一括変更実施

                if (treeItem.BatchChangeOpenDate.HasValue)
                {
                    // Each batch runs only when its checkbox is set, and the date batches also
                    // need a value.
                    BatchChangeOpenDate(treeItem, treeItem.BatchChangeOpenDate.Value, treeItem.IsBatchChangeOpenDateSubFolder);
                }
            }

            // 社外公開期限
            if (treeItem.IsBatchChangeExpirationDate)
            {
                // 一括変更実施
                if (treeItem.BatchChangeExpirationDate.HasValue)
                {
                    BatchChangeExpirationDate(treeItem, treeItem.BatchChangeExpirationDate.Value, treeItem.IsBatchChangeExpirationDateSubFolder);
                }
            }

            // 組織名
            if (treeItem.IsBatchChangeOutFolder)
            {
                BatchChangeOutFolder(treeItem, treeItem.BatchChangeOutFolder);
            }
        }

        /// <summary>
        /// 社外公開開始日を一括変更する
        /// </summary>
        /// <param name="treeItem"></param>
        /// <param name="openDate"></param>
        /// <param name="isApplySubFolder"></param>
        private void BatchChangeOpenDate(SamplePlanTree treeItem, DateTime openDate, bool isApplySubFolder)
        {
            foreach (var child in treeItem.Children)
            {
                // Folders are skipped here and reached only by the recursion below when the
                // subfolder option is set.
                if (child.IsFolder)
                {
                    continue;
                }

                string division = child.SamplePlan.EntryDepart;
                string ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
                bool isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();
                // A plan changes only when DpSettings allows the current user to edit its
                // EntryDepart.
                if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
                {
                    child.SamplePlan.OpenDate = openDate;
                }
            }

            // With the subfolder option the same date is applied at every level below.
            if (isApplySubFolder)
            {
                foreach (var child in treeItem.Children)
                {
                    BatchChangeOpenDate(child, openDate, isApplySubFolder);
                }
            }
        }

        /// <summary>
        /// 社外公開期限を一括変更する
        /// </summary>
        /// <param name="treeItem"></param>
        /// <param name="expirationDate"></param>
        /// <param name="isApplySubFolder"></param>
        private void BatchChangeExpirationDate(SamplePlanTree treeItem, DateTime expirationDate, bool isApplySubFolder)
        {
            foreach (var child in treeItem.Children)
            {
                // Same rules as the open-date batch: plans only, per-plan permission check,
                // optional recursion.
                if (child.IsFolder)
                {
                    continue;
                }

                string division = child.SamplePlan.EntryDepart;
                string ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
                bool isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();
                if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
                {
                    child.SamplePlan.ExpirationDate = expirationDate;
                }
            }

            if (isApplySubFolder)
            {
                foreach (var child in treeItem.Children)
                {
                    BatchChangeExpirationDate(child, expirationDate, isApplySubFolder);
                }
            }

            return;
        }

        /// <summary>
        /// 組織名を一括変更する
        /// </summary>
        /// <param name="treeItem"></param>
        /// <param name="outFolder"></param>
        private void BatchChangeOutFolder(SamplePlanTree treeItem, string outFolder)
        {
            // Applies to direct plan children only, with no subfolder option; each changed plan is
            // also made public.
            foreach (var child in treeItem.Children)
            {
                if (child.IsFolder)
                {
                    continue;
                }

                string division = child.SamplePlan.EntryDepart;
                string ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
                bool isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();
                if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
                {
                    child.SamplePlan.IsPublic = true;
                    child.SamplePlan.OutFolder = outFolder;
                }
            }

            return;
        }
        #endregion

        #region インデックスファイル処理
        /// <summary>
        /// フォルダのパスを更新する。(再帰処理)
        /// </summary>
        /// <param name="treeItem"></param>
        private void UpdateFolderPath(SamplePlanTree treeItem)
        {
            // 編集前の情報を取得しておく
            var beforeState = new SamplePlanTree(treeItem);

            // FullPath is rebuilt from the parent, e.g. parent /Top/ and Name New give /Top/New/;
            // a root gives /New/.
            if (treeItem.Parent != null)
            {
                treeItem.FullPath = treeItem.Parent.FullPath + treeItem.Name + @"/";
            }
            else
            {
                treeItem.FullPath = string.Format(@"/{0}/", treeItem.Name);
            }

            if (treeItem.SamplePlan != null)
            {
                // フォルダ
                if (treeItem.IsFolder)
                {
                    // A folder whose DispFolder no longer matches was renamed or moved; it is
                    // marked edited and, unless new or moved, a rename edit built from the earlier
                    // copy is recorded.
                    if (treeItem.DispFolder != treeItem.FullPath)
                    {
                        treeItem.DispFolder = treeItem.FullPath;
                        treeItem.IsEdited = true;

                        if (!treeItem.IsNewItem && !treeItem.IsMoveItem)
                        {
                            SamplePlanEdit edit = new SamplePlanEdit();
                            edit.SetRenameData(beforeState, treeItem);
                            SamplePlanEditList.Add(edit);
                        }
                    }
                }
                else
                {
                    // 画像
                    if (treeItem.DispFolder != treeItem.Parent.FullPath)
                    {
                        // A plan follows its folder's new FullPath and is marked edited, so
                        // GetEditTreeItems saves it with the new folder.
                        treeItem.DispFolder = treeItem.Parent.FullPath;
                        treeItem.IsEdited = true;
                    }
                }
            }

            // Children are visited after the parent's FullPath is set, since their paths are built
            // from it.
            foreach (var child in treeItem.Children)
            {
                UpdateFolderPath(child);
            }
        }

        /// <summary>
        /// Indexファイルのバックアップ・更新(Index.csv作成)・アップロードを実行する
        /// </summary>
        /// <param name="topItem"></param>
        /// <returns></returns>
        private async Task<bool> UpdateIndexFile(SamplePlanTree topItem)
        {
            var sw = Stopwatch.StartNew();
            // The backup comes before ReplaceItems and the upload; a failure at backup or upload
            // shows the index's message and returns false.
            if (!await _samplePlanIndex.BackupIndex())
            {
                MessageBox.Show(_samplePlanIndex.Message);
                return false;
            }
            sw.Stop();

            sw.Restart();
            // The index rows under the edited tree's root are replaced by every plan and folder row
            // in it, in pre-order. Rows with no folder in this tree and rows under other roots are kept.
            _samplePlanIndex.ReplaceItems(GetTreeImages(topItem).ToList());
            sw.Stop();

            sw.Restart();
            if (!await _samplePlanIndex.UploadIndex())
            {
                MessageBox.Show(_samplePlanIndex.Message);
                return false;
            }
            sw.Stop();

            return true;
        }
        #endregion

        #region シリアルNo取得
        /// <summary>
        /// サンプルプランIDを作成する
        /// </summary>
        /// <returns></returns>
        private string NewID()
        {
            // Ids come from the loaded index, so they depend on the state of the last load.
            return _samplePlanIndex.NewID();
        }
        #endregion

        #region ファイル操作
        /// <summary>
        /// IndexファイルからCSVを作成する
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetSamplePlanIndex()
        {
            var sw = Stopwatch.StartNew();

            // 処理中インジケータ表示開始
            var busyIndicator = new Lorvolin.LuminousPlanner.ViewModels.Common.DefaultBusyIndicatorVM()
            {
                CanCancel = false,
                UseDefaultProgressBar = false,
            };
            MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
            MainUtilVM.Instance.BeginGlobalBusy();

            try
            {
                // The index object is created once and reused; each call reloads its contents and
                // rebuilds the trees.
                if (_samplePlanIndex == null)
                {
                    _samplePlanIndex = new SamplePlanIndexVM(MainUtilVM.Instance.DpUserInfo);
                }

                await _samplePlanIndex.LoadIndex();
                CreateSamplePlanTreeList();
            }
            finally
            {
                // 処理中インジケータ表示終了
                MainUtilVM.Instance.EndGlobalBusy();
            }

            sw.Stop();

            return true;
        }
        #endregion

        #region サンプルプランツリーへの表示用変換処理
        /// <summary>
        /// 表示切り替わり時にツリーを設定する
        /// </summary>
        private void SetDispTree()
        {
            // Internal users can switch to the OutFolder tree; everyone else always sees
            // SamplePlanTreeList.
            if (MainUtilVM.Instance.DpUserInfo.IsInternalUser())
            {
                if (IsDispPreviewOutFolder)
                {
                    DispSamplePlanTreeList = SamplePlanOutFolderTreeList;
                }
                else
                {
                    DispSamplePlanTreeList = SamplePlanTreeList;
                }
            }
            else
            {
                DispSamplePlanTreeList = SamplePlanTreeList;
            }

            // Raised here because the property's setter only notifies VisibleInternalUserOnly.
            OnPropertyChanged(() => DispSamplePlanTreeList);
        }

        /// <summary>
        /// 最新のサンプルプランindexを取得する
        /// </summary>
        /// <returns></returns>
        private async Task<bool> ReloadSamplePlanIndex(bool isSaveState = true)
        {
            // 画面情報の保持
            if (isSaveState)
            {
                // With isSaveState false, the restore below would use the snapshot from an earlier
                // call.
                SaveSelectedState();
            }

            await GetSamplePlanIndex();

            // 画面情報の復旧
            RestoreSelectedState();

            return true;
        }

        /// <summary>
        /// サンプルプランツリーをフォルダ→ファイルでソートする
        /// </summary>
        /// <param name="treeList"></param>
        private void SortTreeList(ObservableCollection<SamplePlanTree> treeList)
        {
            // Materialized first because SortChild reorders Children, which a live walk could not
            // survive.
            var samplePlanList = GetTreeItems(treeList).ToList();
            foreach (var item in samplePlanList)
            {
                if (item.Children != null)
                {
                    item.SortChild();
                }
            }
        }

        /// <summary>
        /// サンプルプランツリーの編集情報をクリアする
        /// </summary>
        /// <param name="treeList"></param>
        private void ClearEditInfoTreeList(ObservableCollection<SamplePlanTree> treeList)
        {
            var samplePlanList = GetTreeItems(treeList).ToList();
            foreach (var item in samplePlanList)
            {
                item.ClearEditInfo();
            }
        }
        #endregion

        #region サンプルプランツリー作成処理
        /// <summary>
        /// サンプルプランツリーリストを作成する
        /// </summary>
        private void CreateSamplePlanTreeList()
        {
            var samplePlanList = new List<SamplePlanVM>();
            // A new list holding the same SamplePlanVM objects; the overload below writes
            // FormatedFolder on each, so building the second tree overwrites the value set by the
            // first.
            samplePlanList.AddRange(_samplePlanIndex.SamplePlanList);

            if (MainUtilVM.Instance.DpUserInfo.IsInternalUser())
            {
                // Internal users get both trees; others get a single tree built from OutFolder,
                // stored as SamplePlanTreeList.
                SamplePlanTreeList = CreateSamplePlanTreeList(samplePlanList, true);
                SamplePlanOutFolderTreeList = CreateSamplePlanTreeList(samplePlanList, false);
            }
            else
            {
                SamplePlanTreeList = CreateSamplePlanTreeList(samplePlanList, false);
            }

            SetDispTree();
        }

        /// <summary>
        /// サンプルプランツリーリストを作成する（内部・外部フォルダ切り替え対応）
        /// </summary>
        private ObservableCollection<SamplePlanTree> CreateSamplePlanTreeList(List<SamplePlanVM> samplePlanList, bool isSyanai)
        {
            var sampleTree = new ObservableCollection<SamplePlanTree>();

            // 区切り文字の形式を成型
            foreach (var sample in samplePlanList)
            {
                if (isSyanai)
                {
                    // isSyanai picks InFolder, otherwise OutFolder; a plan with an empty folder
                    // gets null and is left out of this tree.
                    sample.FormatedFolder = FormatFolderPath(sample.InFolder);
                }
                else
                {
                    sample.FormatedFolder = FormatFolderPath(sample.OutFolder);
                }
            }

            // インデックスを元にサンプルプランツリーリストを作成する
            var treeItemList = samplePlanList
                               .Where(o => o.FormatedFolder != null)
                               .OrderBy(o => o.FormatedFolder)
                               .ThenBy(f => f.FileName).ToList();

            // Plans sorted by folder then FileName let the merge loop below attach them in a
            // single pass.
            var folderList = new List<string>();
            var treeFolderList = treeItemList.GroupBy(f => f.FormatedFolder).Select(f => f.Key);
            folderList.AddRange(treeFolderList);
            // An index with no usable folder still yields one root named _topFolderName.
            if (folderList.Count() == 0)
            {
                folderList.Add(_topFolderName);
            }

            foreach (var folder in folderList)
            {
                // トップフォルダ配下を作成する
                var folderItems = folder.Split('/');
                SamplePlanTree targetItem = null;
                int i = 0;
                // A path such as /Top/Sub/ splits into '', Top, Sub, ''; empty parts are skipped,
                // the first real part is matched among roots and later ones among the current
                // folder's children, creating any that are missing.
                foreach (var dirName in folderItems)
                {
                    if (dirName == string.Empty)
                    {
                        continue;
                    }

                    SamplePlanTree foundTreeItem = null;
                    if (i == 0)
                    {
                        foreach (var findTreeItem in sampleTree)
                        {
                            if (findTreeItem.Name == dirName)
                            {
                                foundTreeItem = findTreeItem;
                                targetItem = foundTreeItem;
                            }
                        }

                        if (foundTreeItem == null)
                        {
                            var newTreeItem = new SamplePlanTree(dirName, isSyanai);
                            sampleTree.Add(newTreeItem);
                            targetItem = newTreeItem;
                        }
                    }
                    else
                    {
                        foreach (var findTreeItem in targetItem.Children)
                        {
                            if (findTreeItem.Name == dirName)
                            {
                                foundTreeItem = findTreeItem;
                                targetItem = foundTreeItem;
                            }
                        }

                        if (foundTreeItem == null)
                        {
                            var newTreeItem = new SamplePlanTree(dirName, isSyanai);
                            targetItem.AddChild(newTreeItem, true, false);
                            targetItem = newTreeItem;
                        }
                    }

                    i++;
                }
            }

            // フォルダでソートする
            var orderItemList = GetTreeItems(sampleTree).OrderBy(f => f.FullPath).ToList();

            // 特定箇所に画像ファイルをツリーに入れる
            int sindex = 0;
            // Merge walk: folders in FullPath order and plans in folder order advance together,
            // and sindex stops at the first plan outside the current folder. E.g. folders /A/,
            // /A/B/ and plans in /A/, /A/, /A/B/ attach two, then one. It relies on each FullPath
            // equalling the formatted folder string.
            foreach (var folderItem in orderItemList)
            {
                for (; sindex < treeItemList.Count; sindex++)
                {
                    SamplePlanVM sItem = treeItemList.ElementAt(sindex);
                    if (folderItem.FullPath != sItem.FormatedFolder)
                    {
                        break;
                    }

                    if (string.IsNullOrEmpty(sItem.Id))
                    {
                        // A row with an empty Id is the folder's own index row and becomes the
                        // folder's SamplePlan rather than a child.
                        folderItem.SamplePlan  = sItem;
                    }
                    else
                    {
                        var imageTreeItem = new SamplePlanTree(sItem, isSyanai);
                        folderItem.AddChild(imageTreeItem, false, false);
                    }
                }
            }

            // Folders without their own row get a synthesized plan holding their path; EntryDepart
            // comes from the first plan below them in pre-order with both dates set to now, and
            // stays unset when none exists.
            foreach (var folder in orderItemList.Where(o => o.IsFolder && o.SamplePlan == null))
            {
                Lorvolin.LuminousPlanner.Service.SamplePlan dirInfo = new Lorvolin.LuminousPlanner.Service.SamplePlan();
                if (isSyanai)
                {
                    dirInfo.InFolder = folder.FullPath;
                }
                else
                {
                    dirInfo.OutFolder = folder.FullPath;
                }
                var exTreeItem = GetTreeItems(folder).Where(o => !o.IsFolder).FirstOrDefault();
                if (exTreeItem != null)
                {
                    dirInfo.EntryDepart = exTreeItem.SamplePlan.EntryDepart;
                    dirInfo.EntryDate = DateTime.Now;
                    dirInfo.UpDate = DateTime.Now;
                }

                folder.SamplePlan = new SamplePlanVM(dirInfo);
            }

            // Root folders end with empty department fields and MinValue dates.
            if (!_isEditableTopFolder)
            {
                foreach (var edit in sampleTree)
                {
                    edit.SamplePlan.EntryDepart = string.Empty;
                    edit.SamplePlan.UpdateDepart = string.Empty;
                    edit.SamplePlan.EntryDate = DateTime.MinValue;
                    edit.SamplePlan.UpDate = DateTime.MinValue;
                }
            }

            // フォルダ、ファイル、名称でソートする
            SortTreeList(sampleTree);

            return sampleTree;
        }

        private string FormatFolderPath(string folderPath)
        {
            // Null or empty gives null; otherwise a leading and trailing slash are added, e.g. a/b
            // becomes /a/b/ and / stays /.
            if (string.IsNullOrEmpty(folderPath))
            {
                return null;
            }

            var sb = new StringBuilder(folderPath);
            if (sb.ToString().Substring(0, 1) != @"/")
            {
                sb.Insert(0, @"/");
            }

            if (sb.ToString().Substring(sb.Length - 1, 1) != @"/")
            {
                sb.Append(@"/");
            }

            return sb.ToString();
        }
        #endregion

        #region ドラッグ&ドロップ
        private void CreateDragPreviewWindow(Visual visual)
        {
            // Any earlier preview is destroyed first, so only one window follows the pointer.
            DestroyDragPreviewWindow();
            _dragPreviewWindow = new DragPreviewWindow(visual);
        }

        private void DestroyDragPreviewWindow()
        {
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Destroy();
            }

            _dragPreviewWindow = null;
        }

        /// <summary>
        /// ドロップされた際に移動を実行する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDrop(object sender, DragEventArgs e)
        {
            // Marked handled first, so the drop stops here even when it is ignored below.
            e.Handled = true;
            FrameworkElement target = GetTargetItemControl(sender, e.OriginalSource);
            if (target == null)
            {
                return;
            }

            var dropItem = (target.DataContext as SamplePlanTree);
            if (dropItem == null)
            {
                return;
            }

            // The payload is the tree item handed to DoDragDrop by OnPreviewMouseMove.
            var dragItem = (e.Data.GetData(typeof(SamplePlanTree)) as SamplePlanTree);
            if (dragItem == null)
            {
                return;
            }

            MoveExecute(dragItem, dropItem);
        }

        /// <summary>
        /// ドラッグの準備を行う
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FrameworkElement target = GetTargetItemControl(sender, e.OriginalSource);
            if (target == null)
            {
                _dragSource = null;
                return;
            }

            // 編集可能かのチェック
            if (!CheckEditableItem(target, true))
            {
                _dragSource = null;
                return;
            }

            // Window-relative, the same frame OnPreviewMouseMove measures in.
            _dragPoint = e.GetPosition(null);
            _dragSource = e.OriginalSource;
        }

        /// <summary>
        /// ドラッグ＆ドロップを開始する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnPreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = _dragPoint - mousePos;

            if (e.LeftButton == MouseButtonState.Pressed && _dragSource != null)
            {
                // Starts only once the pointer has moved beyond the system drag distance on either
                // axis, with the button held and a recorded source.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    object dragObject = null;

                    // Tree領域からドラッグした
                    var treeItem = ((FrameworkElement)_dragSource).GetNearestContainerFromParent<TreeViewItem>();
                    if (treeItem != null)
                    {
                        var actualControl = treeItem.GetNearestContainerFromChildren<ContentPresenter>(0).First();
                        CreateDragPreviewWindow(actualControl);
                        dragObject = treeItem.DataContext;
                    }

                    // 画像リスト領域からドラッグした
                    var listItem = ((FrameworkElement)_dragSource).GetNearestContainerFromParent<ListBoxItem>();
                    // A list item is checked after the tree item and overrides it; its Key, a plan
                    // Id, is resolved to the tree item so both regions drag the same kind of
                    // object.
                    if (listItem != null)
                    {
                        var actualControl = listItem.GetNearestContainerFromChildren<ContentPresenter>(0).First();
                        CreateDragPreviewWindow(actualControl);
                        var dragContent = (KeyValuePair<string, Tuple<BitmapImage, string, bool>>)listItem.DataContext;
                        dragObject = SearchTreeItem(dragContent.Key);
                    }

                    if (dragObject != null)
                    {
                        // DoDragDrop returns only when the drag ends; OnQueryContinueDrag moves
                        // and removes the preview meanwhile.
                        DragDrop.DoDragDrop((DependencyObject)sender, dragObject, DragDropEffects.Move);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// 現在のドラッグ操作の続行または終了を行う
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnQueryContinueDrag(Object sender, QueryContinueDragEventArgs e)
        {
            // Releasing the button, pressing Escape, a cancel or a drop ends the drag, removes the
            // preview and clears the source.
            if (!e.KeyStates.HasFlag(DragDropKeyStates.LeftMouseButton) || e.EscapePressed || e.Action == DragAction.Cancel || e.Action == DragAction.Drop)
            {
                DestroyDragPreviewWindow();
                _dragSource = null;
                return;
            }

            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Show();
                // Otherwise the preview is shown and moved to the pointer on each query.
                _dragPreviewWindow.UpdateWindowLocationToMousePosition(0);
            }
        }

        /// <summary>
        /// クエリでオーバレイ表示項目を当たり判定して切り替える
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            var treeView = sender as TreeView;
            if (treeView != null)
            {
                var scrollViewer = treeView.GetNearestContainerFromChildren<ScrollViewer>(0).FirstOrDefault();
                if (scrollViewer != null)
                {
                    // Auto-scrolls 5 units while the pointer is within 20 of the top or bottom
                    // edge, e.g. height 300 and Y 285 scrolls down by 5.
                    double margin = 20;
                    double move = 5;
                    Point pos = e.GetPosition(scrollViewer);
                    double currentPosition = scrollViewer.VerticalOffset;
                    double moveToPosition = currentPosition;
                    if (pos.Y <= margin)
                    {
                        moveToPosition = currentPosition - move;
                    }
                    else if (pos.Y >= (scrollViewer.ActualHeight - margin))
                    {
                        moveToPosition = currentPosition + move;
                    }

                    scrollViewer.ScrollToVerticalOffset(moveToPosition);
                }
            }

            var target = GetTargetItemControl(sender, e.OriginalSource);

            if (target is TreeViewItem)
            {
                // 親をファイルにする操作はできない
                SamplePlanTree overItem = target.DataContext as SamplePlanTree;
                // Plans cannot take children, so dropping on one is refused.
                if (!overItem.IsFolder)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }

                // Only tree-item payloads are checked further.
                var dragSampleTree = (e.Data.GetData(typeof(SamplePlanTree)) as SamplePlanTree);
                if (dragSampleTree == null)
                {
                    return;
                }

                // 親をドラッグする際は、自身のフォルダ内に移動する操作はできない
                if (dragSampleTree.IsFolder && GetTreeItems(dragSampleTree).Contains(overItem))
                {
                    // A folder cannot be dropped onto itself or any descendant; GetTreeItems
                    // includes the folder itself.
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }

                // ファイルをドラッグする際は、親と同じフォルダへの移動はできない
                if (!dragSampleTree.IsFolder && overItem == dragSampleTree.Parent)
                {
                    // A plan cannot be dropped on its current folder; MoveExecute ignores that
                    // case as well.
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// ドラッグカーソルが当たっているツリーアイテム、リストアイテムを取得する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="originalSource"></param>
        /// <returns></returns>
        private FrameworkElement GetTargetItemControl(object sender, object originalSource)
        {
            FrameworkElement target = null;
            // Takes the nearest TreeViewItem, then the nearest ListBoxItem, which wins when both
            // exist; null when the source is inside neither.
            var treeItem = ((UIElement)originalSource).GetNearestContainer<TreeViewItem>();
            if (treeItem != null)
            {
                target = treeItem;
            }

            var listItem = ((UIElement)originalSource).GetNearestContainer<ListBoxItem>();
            if (listItem != null)
            {
                target = listItem;
            }

            return target;
        }
        #endregion
    }
}
