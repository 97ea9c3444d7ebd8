/*
 * Backs a WPF tab that shows user-registered items from a server index as a folder tree, lets the
 * user add, rename, move, delete and edit folders and data items and attach images, and saves the
 * changes back. Changes are made on the display tree and tracked through IsEdited flags and
 * UserProductEdit entries. Saving locks the index, reloads it, replays the recorded edits onto the
 * fresh tree, checks Hinban values for duplicates, uploads the index and new image files, then
 * unlocks. Selecting a node refreshes the info area through ReflectUserProductItemInfo, and
 * drag-and-drop handlers turn drops onto folders into moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Common.Service;
using Lorvolin.LuminousPlanner.Controls;
using Lorvolin.LuminousPlanner.Controls.Helpers;
using Lorvolin.LuminousPlanner.Properties;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.ViewModels.Common;
using Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels
{
	/// <summary>
	/// ユーザ登録小組タブのViewModelクラス
	/// </summary>
	public class UserProductTabVM : ViewModelBase
	{
		//--------------------------------------------------
		// プライベートメンバ変数
		//--------------------------------------------------
		private UserProductIndexVM _userProductIndex;
		/// <summary>
		/// Snapshot of the selection taken by SaveSelectedState. RestoreSelectedState matches it
		/// against the rebuilt tree, by name and path for folders or by Id for data.
		/// ReflectEditTreeItems rewrites its Id when a new item is renumbered.
		/// </summary>
		private UserProductTree _keepSelectTreeItem;
		/// <summary>
		/// FullPath values of the nodes that were expanded before a reload, so expansion can be
		/// reapplied to the new tree objects by matching paths.
		/// </summary>
		private List<string> _keepExpandedList;
		/// <summary>
		/// Screen point and element under the mouse at left-button press. OnPreviewMouseMove starts
		/// a drag only when _dragSource is set and the pointer has moved past the system drag
		/// threshold from _dragPoint.
		/// </summary>
		private Point _dragPoint;
		private object _dragSource;
		/// <summary>
		/// At most one preview window exists at a time, because CreateDragPreviewWindow destroys
		/// any previous one before making a new one.
		/// </summary>
		private DragPreviewWindow _dragPreviewWindow;

		/// <summary>
		/// Read when the tree is built: while false, the top-level folders get their entry and
		/// update departments cleared and their dates set to DateTime.MinValue.
		/// </summary>
		private bool _isEditableTopFolder;
		/// <summary>
		/// Name of the single root folder used when the loaded index contains no folder paths at
		/// all.
		/// </summary>
		private string _topFolderName = Lorvolin.LuminousPlanner.WebDAVUtil.Properties.Resources.DEFAULT_TOP_FOLDER_USER_TOROKU;
		private bool _isNoDataUserProductItemList = true;
		/// <summary>
		/// Keyed by item Id. Each tuple holds the image, a caption string and whether an image was
		/// found; the caption is the Hinban in the thumbnail list and the file name in the detail
		/// view.
		/// </summary>
		private Dictionary<string, Tuple<BitmapImage, string, bool>> _dispUserProductImage = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
		private Dictionary<string, Tuple<BitmapImage, string, bool>> _dispEditUserProductImage = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
		/// <summary>
		/// Backing store for SelectedUserProductListItem. Keys are item Ids, so a bound selection
		/// containing the same Id twice makes Add throw.
		/// </summary>
		private Dictionary<string, Tuple<BitmapImage, string, bool>> _selectedUserProductListItem = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
		private bool _isDispInfo = true;

		/// <summary>
		/// 画面に表示する情報の種類
		/// </summary>
		public enum InfoViewType
		{
			/// <summary>
			/// 登録画像(画像一覧)
			/// </summary>
			ImageList,
			/// <summary>
			/// 画像情報
			/// </summary>
			ImageInfo,
			/// <summary>
			/// フォルダ情報
			/// </summary>
			FolderInfo
		}

		//--------------------------------------------------
		// パブリックプロパティ
		//--------------------------------------------------
		#region プロパティ

		/// <summary>
		/// ユーザ登録小組Tree
		/// </summary>
		public ObservableCollection<UserProductTree> UserProductTreeList
		{
			// Rebuilt from the index on every load. SetDispTree then points
			// DispUserProductTreeList at this same collection, so after a load both properties
			// hold one object; only SetDispTree raises the change notification.
			get { return _userProductTreeList; }
			set { _userProductTreeList = value; }
		}
		private ObservableCollection<UserProductTree> _userProductTreeList;

		/// <summary>
		/// 表示用ユーザ登録小組Tree
		/// </summary>
		public ObservableCollection<UserProductTree> DispUserProductTreeList
		{
			get { return _dispUserProductTreeList; }
			set { _dispUserProductTreeList = value; }
		}
		private ObservableCollection<UserProductTree> _dispUserProductTreeList;

		/// <summary>
		/// 選択されているユーザ登録小組
		/// </summary>
		public UserProductTree SelectedUserProductTreeItem
		{
			get { return _selectedUserProductTreeItem; }
			set
			{
				_selectedUserProductTreeItem = value;
				OnPropertyChanged(() => SelectedUserProductTreeItem);
				// Every selection change refreshes the info area and the editability flags through
				// ReflectUserProductItemInfo, which does nothing while a save is running.
				ReflectUserProductItemInfo();
			}
		}
		private UserProductTree _selectedUserProductTreeItem;

		/// <summary>
		/// 情報エリアに表示する情報の種類(画像一覧、画像詳細)
		/// </summary>
		public InfoViewType DispInfoViewType
		{
			get { return _dispInfoViewType; }
			set
			{
				_dispInfoViewType = value;
				OnPropertyChanged(() => DispInfoViewType);
			}
		}
		private InfoViewType _dispInfoViewType;

		/// <summary>
		/// ユーザ登録小組リストが存在しない場合にtrueにする
		/// </summary>
		public bool IsNoDataUserProductItemList
		{
			get { return _isNoDataUserProductItemList; }
			set
			{
				_isNoDataUserProductItemList = value;
				OnPropertyChanged(() => IsNoDataUserProductItemList);
			}
		}
		/// <summary>
		/// 選択されているユーザ登録小組
		/// </summary>
		public UserProductItemVM SelectedUserProductItem
		{
			get { return _selectedUserProductItem; }
			set
			{
				_selectedUserProductItem = value;
				OnPropertyChanged(() => SelectedUserProductItem);
				// Setting the item loads its image into DispUserProductImage. Both
				// DispUserProductItemInfo and DispUserProductItemFolder set this, so selecting a
				// folder also runs the image lookup, which yields null when neither a server path
				// nor a local file is set.
				SetDispUserProductItem();
			}
		}
		private UserProductItemVM _selectedUserProductItem;

		/// <summary>
		/// ユーザ登録小組に紐づくイメージ(表示用)
		/// IDは一意なのでキーとする
		/// </summary>
		public Dictionary<string, Tuple<BitmapImage, string,bool>> UserProductPhotoList
		{
			get
			{
				return _userProductPhotoList;
			}
			set
			{
				_userProductPhotoList = value;
				OnPropertyChanged(() => UserProductPhotoList);
			}
		}
		private Dictionary<string, Tuple<BitmapImage, string, bool>> _userProductPhotoList;

		/// <summary>
		/// 情報エリアに表示する画像
		/// </summary>
		public Dictionary<string, Tuple<BitmapImage, string, bool>> DispUserProductImage
		{
			get { return _dispUserProductImage; }
			set
			{
				_dispUserProductImage = value;
				OnPropertyChanged(() => DispUserProductImage);
			}
		}

		/// <summary>
		/// 編集中の画像
		/// </summary>
		public Dictionary<string, Tuple<BitmapImage, string, bool>> DispEditUserProductImage
		{
			get { return _dispEditUserProductImage; }
			set
			{
				_dispEditUserProductImage = value;
				OnPropertyChanged(() => DispEditUserProductImage);
			}
		}

		/// <summary>
		/// 検索用品番
		/// </summary>
		public string SearchUserProductItemHinban
		{
			get { return _searchUserProductItemHinban; }
			set
			{
				_searchUserProductItemHinban = value;
				OnPropertyChanged(() => SearchUserProductItemHinban);
			}
		}
		private string _searchUserProductItemHinban;

		/// <summary>
		/// 選択されているDictionaryに化けた情報
		/// </summary>
		public IList SelectedUserProductListItem
		{
			get
			{
				// Returns a new list of key/value pairs on each read, so changes made to the
				// returned list do not reach the dictionary.
				return _selectedUserProductListItem.ToList();
			}
			set
			{
				// The dictionary is cleared and refilled from the bound selection of Id-keyed
				// pairs.
				_selectedUserProductListItem.Clear();
				foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> item in value)
				{
					_selectedUserProductListItem.Add(item.Key, item.Value);
				}

				OnPropertyChanged(() => SelectedUserProductListItem);
			}
		}
		/// <summary>
		/// TreeItemの変更が発生しているor事前情報
		/// </summary>
		public bool IsEditing
		{
			// True when any node is flagged IsEdited, a folder has a pending batch open or
			// expiration date, or the edit list holds a delete or move. This gates Save, Cancel,
			// Download, Close and the add commands.
			get
			{
				// 編集情報が存在する場合
				if (ExistsEditedItem())
				{
					return true;
				}
				// 削除/移動が存在する場合
				if (ExistsDeletedItem() || ExistsMovedItem())
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// 選択中TreeItemが編集可能か
		/// </summary>
		public bool IsEditable
		{
			// Requires the selected node alone to be editable and no delete or folder move to be
			// pending.
			get
			{
				// 編集不可品番？
				if (!CheckEditableItem(SelectedUserProductTreeItem))
				{
					return false;
				}

				// 削除中、フォルダ移動中の場合
				if (ExistsDeletedItem() || ExistsMovedFolderItem())
				{
					return false;
				}

				return true;
			}
		}
		/// <summary>
		/// 選択中TreeItem配下すべてが編集可能か
		/// </summary>
		public bool IsEditableAllSubItem
		{
			// Like IsEditable, but checks the selected node and every descendant, and any pending
			// move, of data or of a folder, blocks it. This gates Delete; drag start uses the same
			// subtree check through CheckEditableItem.
			get
			{
				// 編集不可品番？
				if (!CheckEditableItem(SelectedUserProductTreeItem, true))
				{
					return false;
				}

				// 削除中、移動中の場合
				if (ExistsDeletedItem() || ExistsMovedItem())
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// 必須項目が入力されているか
		/// </summary>
		public bool IsEnteredRequiredProperty
		{
			get
			{
				// Only edited data items are validated here. A negative Price counts as missing,
				// so zero is accepted. Each test re-enumerates the tree because editItems is a
				// lazy query.
				var editItems = GetTreeItems(DispUserProductTreeList).Where(o => !o.IsFolder && o.IsEdited);
				// 編集対象アイテムで品番が未入力
				if (editItems.Where(o => string.IsNullOrEmpty(o.UserProductItem.Hinban)).Any())
				{
					return false;
				}
				// 編集対象アイテムで商品名が未入力
				if (editItems.Where(o => string.IsNullOrEmpty(o.UserProductItem.Hinmei)).Any())
				{
					return false;
				}
				// 編集対象アイテムで価格が未入力
				if (editItems.Where(o => o.UserProductItem.Price < 0).Any())
				{
					return false;
				}
				// 編集対象アイテムでファイル名が未入力
				if (editItems.Where(o => string.IsNullOrEmpty(o.UserProductItem.ServerPath)).Any())
				{
					return false;
				}


				// The error check covers edited folders too, using both the node's HasErrors and
				// its item's HasErrors.
				if (GetTreeItems(DispUserProductTreeList).Where(o => o.IsEdited).Any(x => x.HasErrors || x.UserProductItem.HasErrors))
				{
					return false;
				}

				return true;
			}
		}
		/// <summary>
		/// フォルダが選択中か
		/// </summary>
		public bool IsFolderSelected
		{
			get
			{
				return SelectedUserProductTreeItem != null && SelectedUserProductTreeItem.IsFolder;
			}
		}

		/// <summary>
		/// 情報を表示しているか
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
				// Toggling re-runs ReflectUserProductItemInfo, so a selected folder switches
				// between folder details and the thumbnails of its direct data children.
				ReflectUserProductItemInfo();
			}
		}

		/// <summary>
		/// 画像の表示倍率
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
		private int _imageScale;

		/// <summary>
		/// TreeItemの変更に関する情報
		/// </summary>
		public List<UserProductEdit> UserProductEditList
		{
			get
			{
				// Created on demand, so assigning null, as save and cancel do, empties the pending
				// edits, and the next read returns a fresh empty list.
				if (_userProductEditList == null)
				{
					_userProductEditList = new List<UserProductEdit>();
				}
				return _userProductEditList;
			}
			set { _userProductEditList = value; }
		}
		private List<UserProductEdit> _userProductEditList;

		/// <summary>
		/// 処理完了後に表示されるメッセージ
		/// </summary>
		public string Message
		{
			// Set by ReflectEditTreeItems and CheckDuplicateHinban during a save. Only the first
			// result message is kept because those writers check for null first. SaveIndexExecute
			// shows it after the busy indicator ends.
			get;
			set;
		}
		#endregion



		//--------------------------------------------------
		// UI Command
		//--------------------------------------------------
		#region 「検索」コマンド
		private UICommand _searchCommand;
		/// <summary>
		/// ユーザ登録小組情報を検索します
		/// </summary>
		public UICommand SearchCommand
		{
			get
			{
				// Each command is built once on first read and then reused. Search can always run.
				if (_searchCommand == null)
				{
					_searchCommand = new UICommand(Resources.PROJECT_TREE_ADD,
						(o) => // 実行処理
						{
							// ユーザ登録小組情報を検索
							SearchUserProductItemList();
						},
						(o) => // 可否判定
						{
							return true;
						}
					);
				}

				return _searchCommand;
			}
		}
		#endregion
		#region 「選択」コマンド
		private UICommand _selectFileCommand;
		/// <summary>
		/// ダイアログ・見本帳で選択してもらうコマンド
		/// </summary>
		public UICommand SelectFileCommand
		{
			get
			{
				if (_selectFileCommand == null)
				{
					_selectFileCommand = new UICommand(Resources.MENU_OUTPUT_MENU_ALIGNMENT,
						// 実行処理
						(o) =>
						{
							// Every selected list entry is looked up by its Id key and assigned in
							// turn, so with several entries the last one ends up selected.
							foreach (KeyValuePair<string, Tuple<BitmapImage, string, bool>> item in SelectedUserProductListItem)
							{
								SelectedUserProductTreeItem = SearchTreeItem(item.Key);
							}
						},
						// 可否判定
						(o) =>
						{
							return true;
						}
					);
				}

				return _selectFileCommand;
			}
		}
		#endregion
		#region 「フォルダ作成」コマンド
		private UICommand _addFolderCommand;
		/// <summary>
		/// フォルダを作成します
		/// </summary>
		public UICommand AddFolderCommand
		{
			get
			{
				if (_addFolderCommand == null)
				{
					_addFolderCommand = new UICommand(Properties.Resources.LBL_CREATE_FOLDER,
						// 実行処理
						(o) =>
						{
							AddNewFolder();
						},
						// 可否判定
						(o) =>
						{
							// New folders and data need a folder selected and no pending edits.
							// Because the new node is flagged edited, at most one unsaved addition
							// exists at a time.
							return !IsEditing && IsFolderSelected;
						}
					);
				}

				return _addFolderCommand;
			}
		}
		#endregion
		#region 「データ作成」コマンド
		private UICommand _addDataCommand;
		/// <summary>
		/// データを作成します
		/// </summary>
		public UICommand AddDataCommand
		{
			get
			{
				if (_addDataCommand == null)
				{
					_addDataCommand = new UICommand(Properties.Resources.LBL_CREATE_DATA,
						// 実行処理
						(o) =>
						{
							AddNewData();
						},
						// 可否判定
						(o) =>
						{
							return !IsEditing && IsFolderSelected;
						}
					);
				}

				return _addDataCommand;
			}
		}
		#endregion
		#region 「削除」コマンド
		private UICommand _deleteItemCommand;
		/// <summary>
		/// TreeItemを削除します
		/// </summary>
		public UICommand DeleteItemCommand
		{
			get
			{
				if (_deleteItemCommand == null)
				{
					_deleteItemCommand = new UICommand(Properties.Resources.LBL_DELETE,
						// 実行処理
						(o) =>
						{
							DeleteItemExecute(SelectedUserProductTreeItem);
						},
						// 可否判定
						(o) =>
						{
							// Delete needs no pending edits and the whole subtree of the selection
							// to be editable.
							return !IsEditing && IsEditableAllSubItem;
						}
					);
				}

				return _deleteItemCommand;
			}
		}
		#endregion
		#region 「保存」コマンド
		private UICommand _saveCommand;

		/// <summary>
		/// ユーザ登録小組情報を保存します
		/// </summary>
		public UICommand SaveCommand
		{
			get
			{
				if (_saveCommand == null)
				{
					_saveCommand = new UICommand(Properties.Resources.LBL_SAVE,
						// 実行処理
						async (o) =>
						{
							await SaveIndexExecute();
						},
						// 可否判定
						(o) =>
						{
							// Save is offered only when something changed and every edited data
							// item has a Hinban, a Hinmei, a non-negative price and a server path,
							// with no validation errors.
							return IsEditing && IsEnteredRequiredProperty;
						}
					);
				}

				return _saveCommand;
			}
		}
		#endregion
		#region 「キャンセル」コマンド
		private UICommand _cancelCommand;

		/// <summary>
		/// ユーザ登録小組情報のキャンセルを行います
		/// </summary>
		public UICommand CancelCommand
		{
			get
			{
				if (_cancelCommand == null)
				{
					_cancelCommand = new UICommand(Properties.Resources.LBL_CANCEL,
						// 実行処理
						async (o) =>
						{
							await CancelIndex();
						},
						// 可否判定
						(o) =>
						{
							return IsEditing;
						}
					);
				}

				return _cancelCommand;
			}
		}
		#endregion
		#region 「画像登録」コマンド
		private UICommand _imageRegistCommand;
		/// <summary> 
		/// 画像を登録します
		/// </summary>
		public UICommand ImageRegistCommand
		{
			get
			{
				if (_imageRegistCommand == null)
				{
					_imageRegistCommand = new UICommand(Properties.Resources.LBL_IMAGE_REGIST,
						// 実行処理
						(o) =>
						{
							ImageRegistExecute();
						},
						// 可否判定
						(o) =>
						{
							return true;
						}
					);
				}

				return _imageRegistCommand;
			}
		}
		#endregion
		#region 「画像ダウンロード」コマンド
		private UICommand _downloadCommand;

		/// <summary>
		/// 画像をダウンロードします
		/// </summary>
		public UICommand DownloadCommand
		{
			get
			{
				if (_downloadCommand == null)
				{
					_downloadCommand = new UICommand(Properties.Resources.LBL_DOWNLOAD_IMAGE,
						(o) => // 実行処理
						{
							DownloadExecute();
						},
						(o) => // 可否判定
						{
							// Download is blocked while edits are pending, as is Close.
							return !IsEditing;
						}
					);
				}

				return _downloadCommand;
			}
		}
		#endregion

		#region 「閉じる」コマンド
		private UICommand _closeCommand;

		/// <summary>
		/// ユーザ登録タブを閉じます
		/// </summary>
		public UICommand CloseCommand
		{
			get
			{
				if (_closeCommand == null)
				{
					_closeCommand = new UICommand(Properties.Resources.LBL_CLOSE,
						(o) => // 実行処理
						{
							Logger.GetLogger().Info("ユーザ登録小組：閉じるコマンド開始");
							// Closes the application's main window, not only this tab.
							Application.Current.MainWindow.Close();
							Logger.GetLogger().Info("ユーザ登録小組：閉じるコマンド終了");
						},
						(o) => // 可否判定
						{
							return !IsEditing;
						}
					);
				}

				return _closeCommand;
			}
		}
		#endregion
		//--------------------------------------------------
		// その他のパブリックメソッド
		//--------------------------------------------------
		#region 起動時処理
		/// <summary>
		/// 起動時処理
		/// </summary>
		public async void Selected()
		{
			// The index is loaded only the first time the tab is selected. Later reloads go
			// through ReloadUserProductItemIndex.
			if (_userProductIndex == null)
			{
				await GetUserProductItemIndex();
			}
		}
		#endregion
		#region その他のパブリックメソッド

		#region フォルダ作成ボタン押下処理
		/// <summary>
		/// フォルダ作成ボタン押下処理
		/// </summary>
		public void AddNewFolder()
		{
			Logger.GetLogger().Info("ユーザ登録小組：フォルダ作成コマンド開始");

			var newFolderTreeItem = new UserProductTree(Properties.Resources.LBL_NEW_FOLDER, MainUtilVM.Instance.DpUserInfo);
			// Assumes a folder is selected, which AddFolderCommand's can-execute check enforces.
			// The new folder is flagged edited, so IsEditing turns true and GetEditTreeItems
			// records it as an addition at save.
			SelectedUserProductTreeItem.AddChild(newFolderTreeItem, true, true);
			newFolderTreeItem.IsEdited = true;
			// IsDispInfo is forced on so that selecting the new folder shows its folder details
			// rather than the thumbnail list.
			IsDispInfo = true;
			SelectedUserProductTreeItem = newFolderTreeItem;

			Logger.GetLogger().InfoFormat("ユーザ登録小組：フォルダ作成コマンド終了：{0}", newFolderTreeItem.Name);
		}
		#endregion
		#region データ作成ボタン押下処理
		/// <summary>
		/// データ作成ボタン押下処理
		/// </summary>
		public void AddNewData()
		{
			Logger.GetLogger().Info("ユーザ登録小組：データ作成コマンド開始");

			// The new item gets an Id from the loaded index right away. At save,
			// ReflectEditTreeItems issues another Id in case the first was taken on the server in
			// the meantime.
			UserProductTree newDataTreeItem = new UserProductTree(MainUtilVM.Instance.DpUserInfo, NewID());
			newDataTreeItem.Name = Properties.Resources.LBL_NEW_IMAGE;

			SelectedUserProductTreeItem.AddChild(newDataTreeItem, true, true);
			newDataTreeItem.IsEdited = true;
			// The new node is looked up again by Id under the first root rather than assigned
			// directly. SearchTreeItem returns null when nothing matches.
			SelectedUserProductTreeItem = SearchTreeItem(newDataTreeItem.UserProductItem.Id);

			Logger.GetLogger().InfoFormat("ユーザ登録小組：データ作成コマンド終了：{0}", newDataTreeItem.Name);
		}
		#endregion
		#region データ保存
		/// <summary>
		/// データ保存
		/// </summary>
		public async Task<bool> SaveIndexExecute()
		{
			Logger.GetLogger().Info("ユーザ登録小組：保存コマンド開始");
			Stopwatch sw = Stopwatch.StartNew();
			// Cleared so that only messages produced by this save are shown.
			Message = null;

			// 処理中表示
			var busyIndicator = new DefaultBusyIndicatorVM { CanCancel = false };
			busyIndicator.UseDefaultProgressBar = false;
			MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
			MainUtilVM.Instance.BeginGlobalBusy();

			bool resultFlg;
			try
			{
				// SaveIndex runs inside the global busy indicator. The finally ends the indicator
				// even if saving throws, and the result message box waits until afterwards.
				resultFlg = await SaveIndex();
			}
			finally
			{
				MainUtilVM.Instance.EndGlobalBusy();
			}

			sw.Stop();
			if (Message != null)
			{
				MainUtilVM.Instance.ShowMessageBox(Message);
			}
			Logger.GetLogger().InfoFormat("ユーザ登録小組：保存コマンド終了：{0}", Message);
			return resultFlg;
		}

		/// <summary>
		/// ユーザ登録小組情報が保存される
		/// </summary>
		/// <returns></returns>
		public async Task<bool> SaveIndex()
		{
			try
			{
				var isSuccess = false;

				// IsSaving suppresses ReflectUserProductItemInfo while selection is restored on
				// rebuilt trees. It is cleared before the explicit refresh at the end and again in
				// finally.
				MainUtilVM.Instance.IsSaving = true;

				// Saving holds the server index lock. If the lock cannot be taken, the index's
				// message is shown and nothing is changed.
				if (!await _userProductIndex.LockIndex())
				{
					MessageBox.Show(_userProductIndex.Message);
					return false;
				}


				// フォルダの情報更新
				UpdateFolderInfo();

				// 編集情報格納
				GetEditTreeItems();

				// ファイルの状態を取得(他ユーザによる更新に備え)
				var resultFlg = await ReloadUserProductItemIndex();

				// ファイルに編集情報を反映
				bool isUpdate = true;
				bool isEndEdit = true;

				// Order matters. Folder paths are fixed and edits are captured from the display
				// tree into UserProductEditList before the reload, because reloading replaces the
				// display tree with a fresh copy of the server index. The recorded edits are then
				// replayed onto that fresh tree.
				if (!ReflectEditTreeItems())
				{
					Message = Properties.Resources.ERROR_MSG_FAILED_REFLECT_EDITING_CONTENT;
					isUpdate = false;
				}

				// 品番重複情報チェック
				if (isUpdate)
				{
					// A duplicate Hinban keeps the edits pending (isEndEdit false) so the user can
					// correct them and save again. CheckDuplicateHinban flags the offending item
					// as edited.
					if (!await CheckDuplicateHinban())
					{
						isUpdate = false;
						isEndEdit = false;
					}
				}

				if (isUpdate)
				{
					// サーバにアップロード
					resultFlg = await UpdateIndexFile(UserProductTreeList.First());

					// Images are uploaded only after the index upload succeeds. Both steps work on
					// the first root of the reloaded tree.
					if (resultFlg)
					{
						resultFlg = await UploadImageFile(UserProductTreeList.First());
					}

					isSuccess = resultFlg;

					//  保存に失敗した場合は編集状態を維持
					if (!isSuccess)
					{
						// On failure the result message is dropped and the edits are kept, so no
						// success text is shown.
						isEndEdit = false;
						Message = null;
					}
				}

				// The lock is released here and again in finally, so it is freed whichever path
				// the save takes.
				if (!await _userProductIndex.UnlockIndex())
				{
					MessageBox.Show(_userProductIndex.Message);
				}

				SortTreeList(this.DispUserProductTreeList);

				// 編集情報のクリア
				if (isEndEdit)
				{
					// Edit flags and the pending list are cleared when the save completed and also
					// when the edits could not be replayed. On a duplicate or an upload failure
					// they stay so the user can retry.
					ClearEditInfoTreeList(DispUserProductTreeList);
					MainUtilVM.Instance.IsEditing = false;
					UserProductEditList = null;
				}

				// 状態リストア
				RestoreSelectedState();

				// Commands re-query their can-execute state now that IsEditing and the edit list
				// may have changed.
				CommandManager.InvalidateRequerySuggested();

				MainUtilVM.Instance.IsSaving = false;

				// With IsSaving cleared, the selected data item's image is fetched and the info
				// area is refreshed explicitly, because selection changes during the save were
				// ignored.
				if (SelectedUserProductTreeItem != null && !SelectedUserProductTreeItem.IsFolder)
				{
					await GetBitmapImageTreeItem(SelectedUserProductTreeItem);
				}

				ReflectUserProductItemInfo();

				return isSuccess;
			}
			finally
			{
				MainUtilVM.Instance.IsSaving = false;
				await _userProductIndex.UnlockIndex();
			}
		}
		#endregion
		#region 保存キャンセル
		/// <summary>
		/// 保存キャンセル
		/// </summary>
		public async Task<bool> CancelIndex()
		{
			Logger.GetLogger().Info("ユーザ登録小組：キャンセルコマンド開始");

			// インデックスファイルを再取得
			await ReloadUserProductItemIndex();

			// Reloading has already rebuilt the tree from the server, discarding IsEdited flags
			// and unsaved nodes. Clearing the global flag and the edit list drops the recorded
			// deletes, moves and renames.
			MainUtilVM.Instance.IsEditing = false;
			UserProductEditList = null;

			CommandManager.InvalidateRequerySuggested();

			ReflectUserProductItemInfo();

			Logger.GetLogger().Info("ユーザ登録小組：キャンセルコマンド終了");
			return true;
		}
		#endregion
		#region 画像登録ボタン押下処理
		/// <summary>
		/// 画像登録ボタン押下処理
		/// </summary>
		public void ImageRegistExecute()
		{
			Logger.GetLogger().Info("ユーザ登録小組：画像登録コマンド開始");

			var ofd = new Microsoft.Win32.OpenFileDialog
			{
				// フォルダ
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				// フィルター
				Filter = Resources.IMAGE_FILE_FILTER,
				FilterIndex = 1, // jpeg
				// 存在しないファイルの名前が指定されたときフォルダの存在を確認する
				CheckPathExists = true,
				// 複数選択不可
				Multiselect = false
			};

			if (ofd.ShowDialog() != true)
			{
				return;
			}
			// ファイルパスの取得
			String filePath = ofd.FileName;

			// RegistImageFile copies the chosen file into the local data directory.
			// UploadImageFile uploads it only at the next save.
			var fi = new FileInfo(filePath);

			// Files larger than 1048576 bytes are rejected before anything is copied.
			if (fi.Length > 1048576)
			{
				MessageBox.Show(string.Format(@"{0}", Properties.Resources.ERROR_MSG_OVER_FILE_SIZE));
				return;
			}

			// 画像登録処理を呼出
			RegistImageFile(ofd.FileName, SelectedUserProductTreeItem);

			//情報を反映
			ReflectUserProductItemInfo();

			Logger.GetLogger().Info("ユーザ登録小組：画像登録コマンド終了");
		}
		/// <summary>
		/// ダウンロードボタン押下処理
		/// </summary>
		private async void DownloadExecute()
		{
			// Requires SelectedUserProductItem. The default save name is the Hinban plus the
			// server file's extension; for example, Hinban "AB-1" with server path
			// "1234/56/123456789-2.jpg" gives "AB-1.jpg".
			Logger.GetLogger().InfoFormat("ユーザ登録小組：ダウンロードコマンド実行開始：{0}", SelectedUserProductItem.ServerPath);
			// 保存対象ファイル
			var fileName = SelectedUserProductItem.ServerPath;
			// 保存時のデフォルトファイル名生成
			var saveFileName = SelectedUserProductItem.Hinban + Path.GetExtension(fileName);

			// 禁止文字を処理
			var invalidFileNameChars = Path.GetInvalidFileNameChars();
			// Each pass finds the first invalid file-name character, and Replace swaps every
			// occurrence of it for its LpCommonUtil.NarrowToWide form. The loop repeats until
			// IndexOfAny finds none.
			while (saveFileName.IndexOfAny(invalidFileNameChars) >= 0)
			{
				var pos = saveFileName.IndexOfAny(invalidFileNameChars);
				var c = saveFileName.Substring(pos, 1);
				saveFileName = saveFileName.Replace(c, LpCommonUtil.NarrowToWide(c));
			}

			var sfd = new Microsoft.Win32.SaveFileDialog
			{
				// フォルダ
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				// 初期値
				FileName = saveFileName,
				// フィルター
				Filter = Resources.IMAGE_FILE_FILTER,
				// jpeg
				FilterIndex = 1,
				// 上書き確認
				OverwritePrompt = true,
				// 存在しないファイルの名前が指定されたときフォルダの存在を確認する
				CheckPathExists = true
			};

			// ダイアログ表示
			if (sfd.ShowDialog() != true)
			{
				return;
			}

			// 処理中表示
			var busyIndicator = new DefaultBusyIndicatorVM { CanCancel = false };
			busyIndicator.UseDefaultProgressBar = false;
			MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
			MainUtilVM.Instance.BeginGlobalBusy();

			try
			{
				// ファイルを取得
				VACloudEx vaCloud = new VACloudEx();

				// The server URL is the user-registration root plus the stored ServerPath. A
				// failed fetch only shows a message.
				var url = UserProductIndexVM.USER_TOROKU_PATH + fileName;
				if (!await vaCloud.GetFile(url, sfd.FileName))
				{
					MessageBox.Show(Properties.Resources.ERROR_MSG_FAILED_DOWNLOAD);
				}
			}
			finally
			{
				MainUtilVM.Instance.EndGlobalBusy();
			}

			Logger.GetLogger().InfoFormat("ユーザ登録小組：ダウンロードコマンド実行終了：{0}", sfd.FileName);
		}
		#endregion
		#region フォルダ情報を更新
		/// <summary>
		/// フォルダ情報を更新
		/// </summary>
		public void UpdateFolderInfo()
		{
			// 変更を行ったフォルダを取得
			UserProductTree targetFolderTreeItem = GetTreeItems(this.DispUserProductTreeList).Where(o => o.IsFolder && o.IsEdited).FirstOrDefault();
			// Only the first edited folder found in a depth-first walk is processed. Paths in its
			// subtree are recomputed, then any batch open or expiration date set on it is applied
			// to its items.
			if (targetFolderTreeItem == null)
			{
				return;
			}

			// フォルダのパスを更新
			UpdateFolderPath(targetFolderTreeItem);

			// 送り状に変更がある場合は更新
			BatchChangeExecute(targetFolderTreeItem);
		}
		#endregion

		#endregion

		//--------------------------------------------------
		// プライベートメソッド
		//--------------------------------------------------
		#region UserProductItemのグリッド及び詳細情報表示制御
		/// <summary>
		/// ユーザ登録小組一覧を表示
		/// </summary>
		private async Task DispUserProductItemList(List<UserProductTree> imageList)
		{
			// Switches the info area to the thumbnail list before loading. The images are then
			// fetched one by one under a busy indicator.
			DispInfoViewType = InfoViewType.ImageList;
			await SearchImageUserProduct(imageList);
		}
		/// <summary>
		/// ユーザ登録小組情報を表示
		/// </summary>
		private void DispUserProductItemInfo()
		{
			DispInfoViewType = InfoViewType.ImageInfo;
			SelectedUserProductItem = SelectedUserProductTreeItem.UserProductItem;
		}
		/// <summary>
		/// フォルダ情報を表示
		/// </summary>
		private void DispUserProductItemFolder()
		{
			DispInfoViewType = InfoViewType.FolderInfo;
			SelectedUserProductItem = SelectedUserProductTreeItem.UserProductItem;
		}
		#endregion

		#region TreeItemが編集可能か
		/// <summary>
		/// TreeItemが編集可能か
		/// </summary>
		/// <returns></returns>
		private bool CheckEditableItem(Object item, bool isCheckSubItem = false)
		{
			// Resolves a UI element to its tree node. A tree row's DataContext is the node itself,
			// while an image-list entry's DataContext is an Id-keyed pair looked up with
			// SearchTreeItem; anything else gives false.
			var element = item as FrameworkElement;
			if (element == null)
			{
				return false;
			}

			UserProductTree treeItem = null;
			if (element.DataContext is UserProductTree)
			{
				treeItem = element.DataContext as UserProductTree;
			}

			if (element.DataContext is KeyValuePair<string, Tuple<BitmapImage, string, bool>>)
			{
				KeyValuePair<string, Tuple<BitmapImage, string, bool>> imageInfo = (KeyValuePair<string, Tuple<BitmapImage, string, bool>>)element.DataContext;
				treeItem = SearchTreeItem(imageInfo.Key);
			}

			return CheckEditableItem(treeItem, isCheckSubItem);
		}

		private bool CheckEditableItem(UserProductTree treeItem, bool isCheckSubItem = false)
		{
			if (treeItem == null || treeItem.UserProductItem == null)
			{
				return false;
			}

			var checkItems = new List<UserProductTree>();
			if (isCheckSubItem)
			{
				// With isCheckSubItem, every node in the subtree, treeItem included, must be
				// editable by the user. Otherwise only a node built from treeItem is checked.
				checkItems.AddRange(GetTreeItems(treeItem).ToList());
			}
			else
			{
				checkItems.Add(new UserProductTree(treeItem));
			}

			foreach (var item in checkItems)
			{
				// 編集可能品番か判定
				if (!item.UserProductItem.IsEditableUser)
				{
					return false;
				}
			}

			// 対象アイテムが編集中でない、かつ編集中アイテムが存在する場合はエラー
			if (!treeItem.IsEdited && ExistsEditedItem())
			{
				// An unedited node is blocked while any other node is edited, so the user keeps
				// working on the edited item until saving or cancelling.
				return false;
			}

			// サブアイテムも含む判定時、移動を行ったフォルダ以外に編集中のアイテムが存在する場合は移動不可
			if (isCheckSubItem && !ExistsMovedFolderItem() && ExistsEditedFolderItem())
			{
				// For subtree checks, an edited folder blocks the operation unless a folder move
				// is pending.
				return false;
			}

			return true;
		}
		#endregion

		#region 各編集判定
		/// <summary>
		/// 編集されている項目が存在しているか
		/// </summary>
		/// <returns></returns>
		private bool ExistsEditedItem()
		{
			if (DispUserProductTreeList != null)
			{
				var treeItemList = GetTreeItems(DispUserProductTreeList).ToList();
				// Batch date changes count only when the flag is on and a date was chosen,
				// matching what BatchChangeExecute applies.
				if (treeItemList.Any(o => o.IsEdited))
				{
					return true;
				}

				// 送り状編集中
				if (treeItemList.Any(o => (o.IsBatchChangeOpenDate && o.BatchChangeOpenDate != null) || 
					(o.IsBatchChangeExpirationDate && o.BatchChangeExpirationDate != null)))
				{
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// 編集中のフォルダが存在するか
		/// </summary>
		/// <returns></returns>
		private bool ExistsEditedFolderItem()
		{
			if (DispUserProductTreeList != null)
			{
				var treeItemList = GetTreeItems(DispUserProductTreeList).ToList();
				if (treeItemList.Any(o => (o.IsEdited && o.IsFolder)))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// 移動がされているか
		/// </summary>
		/// <returns></returns>
		private bool ExistsMovedItem()
		{
			// These read only UserProductEditList, so they see deletes and moves only after
			// DeleteItemExecute or MoveExecute has recorded them.
			return UserProductEditList.Any(o => o.Type == UserProductEdit.EditType.Move);
		}

		/// <summary>
		/// フォルダ移動がされているか
		/// </summary>
		/// <returns></returns>
		private bool ExistsMovedFolderItem()
		{
			return UserProductEditList.Any(o => o.Type == UserProductEdit.EditType.Move && o.IsFolder);
		}

		/// <summary>
		/// 削除がされているか
		/// </summary>
		/// <returns></returns>
		private bool ExistsDeletedItem()
		{
			return UserProductEditList.Any(o => o.Type == UserProductEdit.EditType.Delete);
		}
		#endregion

		/// <summary>
		/// ユーザ登録小組イメージ検索
		/// </summary>
		/// <param name="imageList">画像を表示するリスト</param>
		private async Task SearchImageUserProduct(List<UserProductTree> imageList)
		{
			// 処理中表示
			var busyIndicator = new DefaultBusyIndicatorVM { CanCancel = false };
			busyIndicator.UseDefaultProgressBar = true;
			MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
			MainUtilVM.Instance.BeginGlobalBusy();

			try
			{
				// Progress advances once per entry, null entries included, so it reaches Maximum
				// when the loop ends.
				busyIndicator.Maximum = imageList.Count;

				var resultList = new Dictionary<string, Tuple<BitmapImage, string, bool>>();
				foreach (var image in imageList)
				{
					busyIndicator.Value++;
					if (image != null)
					{
						var photo = await GetBitmapImageTreeItem(image);
						string id = image.UserProductItem.Id;
						string hinban = image.UserProductItem.Hinban;
						bool isImage = (photo != null);

						var workResult = new Tuple<BitmapImage, string, bool>(photo, hinban, isImage);
						// Ids key the result, so a repeated Id keeps its first image and caption.
						if (!resultList.ContainsKey(id))
						{
							resultList.Add(id, workResult);
						}
					}
				}

				// The dictionary is replaced as a whole, so the bound list updates through one
				// change notification. An empty result sets the no-data flag.
				UserProductPhotoList = resultList;
				IsNoDataUserProductItemList = false;
				if (UserProductPhotoList.Count == 0)
				{
					IsNoDataUserProductItemList = true;
				}
			}
			finally
			{
				MainUtilVM.Instance.EndGlobalBusy();
			}
		}
		#region Treeの対象Itemを取得/設定
		/// <summary>
		/// 指定されたIDのItemを取得
		/// </summary>
		/// <param name="id"></param>
		private UserProductTree SearchTreeItem(String id)
		{
			if (DispUserProductTreeList == null || String.IsNullOrEmpty(id))
			{
				return null;
			}
			// Only the first root's subtree is searched, depth-first, and the first node with a
			// matching Id wins. A null or empty id returns null.
			return GetTreeItems(DispUserProductTreeList.First()).Where(o => o.UserProductItem.Id == id).FirstOrDefault<UserProductTree>();
		}

		/// <summary>
		/// TreeItemを展開状態にする
		/// </summary>
		/// <param name="treeItem"></param>
		private void ExpandTreeItem(UserProductTree treeItem)
		{
			// Marks the node selected and expands every ancestor up to the root, so the selection
			// is visible in the tree view.
			treeItem.IsSelected = true;

			var parentItem = treeItem.Parent;
			while (parentItem != null)
			{
				parentItem.IsExpanded = true;
				parentItem = parentItem.Parent;
			}
		}

		/// <summary>
		/// ユーザ登録小組Treeの状態を保存
		/// </summary>
		private void SaveSelectedState()
		{
			// The selection is kept as a separate node built from the selected one, and expansion
			// as FullPath strings, because a reload replaces every tree object.
			_keepSelectTreeItem = new UserProductTree(SelectedUserProductTreeItem);
			IEnumerable<UserProductTree> itemList = GetTreeItems(DispUserProductTreeList);
			_keepExpandedList = itemList.Where(o => o.IsExpanded).Select(f => f.FullPath).ToList();
		}

		/// <summary>
		/// ユーザ登録小組Treeの状態を復元
		/// </summary>
		private void RestoreSelectedState()
		{
			var itemList = GetTreeItems(DispUserProductTreeList);
			UserProductTree targetTreeItem = null;
			// Folders are matched by name and path and data by Id; if nothing matches, the
			// selection becomes null. Expansion is reapplied by path but never collapsed.
			if (_keepSelectTreeItem.IsFolder)
			{
				targetTreeItem = itemList.Where(o => (o.Name == _keepSelectTreeItem.Name && o.FullPath == _keepSelectTreeItem.FullPath)).FirstOrDefault<UserProductTree>();
			}
			else
			{
				targetTreeItem = itemList.Where(o => (o.UserProductItem.Id == _keepSelectTreeItem.UserProductItem.Id)).FirstOrDefault<UserProductTree>();
			}

			SelectedUserProductTreeItem = targetTreeItem;
			foreach (var item in itemList)
			{
				if (_keepExpandedList.Contains(item.FullPath))
				{
					item.IsExpanded = true;
				}
			}
		}
		#endregion
		/// <summary>
		/// ビットマップを取得
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		private BitmapImage GetBitmapImageFile(string filePath)
		{
			var b = new BitmapImage();
			b.BeginInit();
			// OnLoad reads the whole image during EndInit so the file is not held open, and Freeze
			// makes the bitmap immutable so it can be shared across threads.
			b.CacheOption = BitmapCacheOption.OnLoad;
			b.UriSource = new Uri(filePath);
			b.EndInit();
			b.Freeze();
			return b;
		}

		/// <summary>
		/// VACloudサーバからビットマップを取得
		/// </summary>
		/// <param name="url">VACloudサーバのファイルパス</param>
		/// <returns></returns>
		private async Task<BitmapImage> GetVACloudBitmapImageUrl(string url)
		{
			// サーバ上の画像データを取得
			VACloudEx VACloud = new VACloudEx();
			// GetAsync's string result is used as the image URI. When it is null, a placeholder
			// image packaged with the application is loaded instead, so a missing server image
			// still yields a bitmap.
			var imageurl = await VACloud.GetAsync(url, false);

			// 画像データが存在しない場合はダミーデータを使う
			if (imageurl == null)
			{
				imageurl = "pack://application:,,,/WebDAVUtil;component/Resources/DpNoImage1.png";
			}
			var b = new BitmapImage();
			b.BeginInit();
			b.CacheOption = BitmapCacheOption.OnLoad;
			b.UriSource = new Uri(imageurl);
			b.EndInit();
			b.Freeze();
			return b;
		}
		/// <summary>
		/// ファイルをバーチャルクラウドにアップロード
		/// </summary>
		/// <param name="treeItem"></param>
		/// <returns></returns>
		private async Task<bool> UploadImageFile(UserProductTree treeItem)
		{
			VACloudEx vaCloud = new VACloudEx();

			// Only nodes with a local image, set by RegistImageFile, are uploaded. They are taken
			// depth-first from the given root.
			var uploadList = GetTreeItems(treeItem).ToList().Where(o => !string.IsNullOrEmpty(o.LocalImageFile));

			foreach (var item in uploadList)
			{
				var localFile = item.LocalImageFile;
				var url = UserProductIndexVM.USER_TOROKU_PATH + item.UserProductItem.ServerPath;
				var folderList = item.UserProductItem.GetFolderLevel();
				var dir = UserProductIndexVM.USER_TOROKU_PATH;
				// Folder levels are created cumulatively. For example, levels "1234" and "56"
				// check and create USER_TOROKU_PATH + "1234/" and then USER_TOROKU_PATH +
				// "1234/56/".
				foreach (var folder in folderList)
				{
					dir += folder + "/";
					bool isExists = await vaCloud.Exists(dir);
					if (!isExists)
					{
						await vaCloud.MkDir(dir);
					}
				}

				// An existing server file is removed before the new one is put, so re-registering
				// replaces the image.
				if (await vaCloud.Exists(url))
				{
					// 更新
					await vaCloud.RemoveFile(url);
				}

				var uploadpath = UserProductIndexVM.USER_TOROKU + item.UserProductItem.ServerPath;
				// The first failed upload stops the loop and returns false. Files already uploaded
				// stay on the server.
				if (!await vaCloud.PutAsync(uploadpath, localFile))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// 選択しているTreeItemに従ってユーザ登録小組情報を反映
		/// </summary>
		private async void ReflectUserProductItemInfo()
		{
			// Ignored during a save, because SaveIndex refreshes explicitly once the trees are
			// final.
			if (MainUtilVM.Instance.IsSaving)
			{
				return;
			}

			var treeItem = SelectedUserProductTreeItem;
			if (treeItem == null)
			{
				return;
			}

			// 選択状態にする
			ExpandTreeItem(treeItem);

			// A node with no item or an empty Id is treated as a folder. It shows folder info, or,
			// with IsDispInfo off, the thumbnails of its direct data children only, not deeper
			// ones.
			if (treeItem.UserProductItem == null || String.IsNullOrEmpty(treeItem.UserProductItem.Id))
			{
				if (IsDispInfo)
				{
					DispUserProductItemFolder();
				}
				else
				{
					var imageList = new List<UserProductTree>();
					var userProductItems = treeItem.Children.Where(o => o.UserProductItem != null && !String.IsNullOrEmpty(o.UserProductItem.Id));
					foreach (var image in userProductItems)
					{
						imageList.Add(image);
					}

					await DispUserProductItemList(imageList);
				}
			}
			else
			{
				DispUserProductItemInfo();
			}

			// Editability depends on the selection, so bindings to these computed properties are
			// notified here.
			this.OnPropertyChanged(() => IsEditable);
			this.OnPropertyChanged(() => IsEditableAllSubItem);
		}
		/// <summary>
		/// 情報エリアに表示する情報を設定
		/// </summary>
		private async void SetDispUserProductItem()
		{
			// 処理中表示
			var busyIndicator = new DefaultBusyIndicatorVM { CanCancel = false };
			busyIndicator.UseDefaultProgressBar = true;
			MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
			MainUtilVM.Instance.BeginGlobalBusy();

			try
			{
				var resultList = new Dictionary<string, Tuple<BitmapImage, string, bool>>();

				// The image comes from the selected tree node, while the Id and file name come
				// from SelectedUserProductItem, which the Disp methods set from that node. When
				// there is no image, the display is cleared.
				var photo = await GetBitmapImageTreeItem(SelectedUserProductTreeItem);
				if (photo == null)
				{
					this.DispUserProductImage = null;
					return;
				}

				string id = SelectedUserProductItem.Id;
				string fileName = SelectedUserProductItem.FileName;
				bool isImage = (photo != null);
				var workResult = new Tuple<BitmapImage, string, bool>(photo, fileName, isImage);
				if (!resultList.ContainsKey(id))
				{
					resultList.Add(id, workResult);
				}

				this.DispUserProductImage = resultList;
			}
			finally
			{
				MainUtilVM.Instance.EndGlobalBusy();
			}
		}
		private async Task<BitmapImage> GetBitmapImageTreeItem(UserProductTree treeItem)
		{
			// A local image file takes priority. Without one, the index turns the server path into
			// a URL. Null is returned only when neither a server path nor a local file exists.
			if (treeItem.UserProductItem == null || String.IsNullOrEmpty(treeItem.UserProductItem.ServerPath))
			{
				if (String.IsNullOrEmpty(treeItem.LocalImageFile))
				{
					return null;
				}
			}

			if (String.IsNullOrEmpty(treeItem.LocalImageFile))
			{
				//URLを取得
				var url = _userProductIndex.GetImageUrl(treeItem.UserProductItem);

				return await GetVACloudBitmapImageUrl(url);
			}
			else
			{
				return GetBitmapImageFile(treeItem.LocalImageFile);
			}
		}
		#region 削除ボタン押下処理
		/// <summary>
		/// 削除ボタン押下処理
		/// </summary>
		private void DeleteItemExecute(UserProductTree treeItem)
		{
			Logger.GetLogger().InfoFormat("ユーザ登録小組：削除コマンド実行開始：{0}", treeItem.Name);
			// The node leaves the display tree at once, while the server copy is removed only when
			// ReflectEditTreeItems replays this entry at save. The global editing flag and the
			// editability bindings are updated so other commands lock.
			var treeParent = treeItem.Parent;
			if (treeParent != null)
			{
				treeParent.Children.Remove(treeItem);
			}

			UserProductEdit edit = new UserProductEdit();
			edit.SetDeleteData(treeItem);
			UserProductEditList.Add(edit);

			MainUtilVM.Instance.IsEditing = true;
			this.OnPropertyChanged(() => IsEditable);
			this.OnPropertyChanged(() => IsEditableAllSubItem);

			Logger.GetLogger().Info("ユーザ登録小組：削除コマンド実行終了");
		}
		#endregion
		#region データ/フォルダ移動処理

		/// <summary>
		/// データ/フォルダ移動処理
		/// </summary>
		/// <param name="dragItem">ドラッグしているTreeItem</param>
		/// <param name="dropItem">ドロップされているTreeItem</param>
		private void MoveExecute(UserProductTree dragItem, UserProductTree dropItem)
		{
			// 移動元と移動先が同じならスキップ
			if (dragItem.Parent == dropItem || dragItem == dropItem)
			{
				// Dropping onto the current parent or onto the item itself does nothing and
				// records no edit.
				return;
			}

			UserProductEdit edit = new UserProductEdit();
			edit.SetMoveData(dragItem, dropItem);
			// The move edit is recorded before dragItem is detached from its old parent and added
			// to the drop target.
			UserProductEditList.Add(edit);

			// 現在の親フォルダから削除
			dragItem.Parent.Children.Remove(dragItem);

			// ドロップ先に追加
			dropItem.AddChild(dragItem, true, true);
			dragItem.IsMoveItem = true;
			// IsMoveItem stops UpdateFolderPath from recording a rename for a moved folder, and
			// IsEdited makes the node count as pending.
			dragItem.IsEdited = true;
			dropItem.IsExpanded = true;

			MainUtilVM.Instance.IsEditing = true;
			this.OnPropertyChanged(() => IsEditable);
			this.OnPropertyChanged(() => IsEditableAllSubItem);
		}
		#endregion
		/// <summary>
		/// ユーザ登録小組情報を検索
		/// </summary>
		private async void SearchUserProductItemList()
		{
			Logger.GetLogger().InfoFormat("ユーザ登録小組：検索コマンド実行開始：{0}", SearchUserProductItemHinban);

			// Only data nodes (non-empty Id) are searched. Matching is a case-insensitive prefix
			// test on Hinban; for example, "ab" matches "AB-100" and "ab200" but not "XAB".
			List<UserProductTree> treeItems = GetTreeItems(DispUserProductTreeList).Where(o => o.UserProductItem != null && !String.IsNullOrEmpty(o.UserProductItem.Id)).ToList();

			List<UserProductTree> resultList = new List<UserProductTree>();
			// A blank search string yields an empty result, which shows the empty list view.
			if (!string.IsNullOrWhiteSpace(SearchUserProductItemHinban))
			{
				resultList = treeItems.Where(o => o.UserProductItem.Hinban.ToLower().StartsWith(SearchUserProductItemHinban.ToLower())).ToList();
			}

			// 当てはまるアイテムが1件ならそのアイテムを表示、複数件の場合は一覧を表示
			if (resultList.Count == 1)
			{
				// A single hit loads its thumbnail and then selects it, which switches to its
				// detail view.
				await SearchImageUserProduct(resultList);
				SelectedUserProductTreeItem = resultList.First();
			}
			else
			{
				await DispUserProductItemList(resultList);
			}

			Logger.GetLogger().Info("ユーザ登録小組：検索コマンド実行終了");
		}
		/// <summary>
		/// Treeの全Itemを取得(再帰関数)
		/// </summary>
		/// <param name="treeList"></param>
		/// <returns></returns>
		private IEnumerable<UserProductTree> GetTreeItems(ObservableCollection<UserProductTree> treeList)
		{
			foreach (var treeItem in treeList)
			{
				// Lazy pre-order walk: each node is yielded before its descendants. Callers that
				// change the tree during the walk copy it with ToList first.
				yield return treeItem;
				foreach (UserProductTree childItem in GetTreeItems(treeItem.Children))
				{
					yield return childItem;
				}
			}
		}
		/// <summary>
		/// Treeの指定Item以下のItemを取得(再帰関数)
		/// </summary>
		/// <param name="treeItem"></param>
		/// <returns></returns>
		private IEnumerable<UserProductTree> GetTreeItems(UserProductTree treeItem)
		{
			// Same walk, starting at one node, which is yielded first.
			yield return treeItem;
			foreach (UserProductTree childItem in treeItem.Children)
			{
				foreach (UserProductTree item in GetTreeItems(childItem))
				{
					yield return item;
				}
			}
		}

		private IEnumerable<UserProductItemVM> GetTreeImages(UserProductTree treeItem)
		{
			// Yields the items of folders and data alike, skipping nodes without one. This is the
			// list written to the index.
			if (treeItem.UserProductItem != null)
			{
				yield return treeItem.UserProductItem;
			}
			foreach (UserProductTree childItem in treeItem.Children)
			{
				foreach (UserProductItemVM item in GetTreeImages(childItem))
				{
					yield return item;
				}
			}
		}

		#region 編集中のTreeItem情報取得/反映
		/// <summary>
		/// 編集中のTreeItemの情報をUserProductEdit型に格納
		/// </summary>
		private void GetEditTreeItems()
		{
			// 保存に失敗して残った前回の追加・更新は記録し直す（名称変更の更新は残す）
			UserProductEditList.RemoveAll(o => o.Type == UserProductEdit.EditType.Add || (o.Type == UserProductEdit.EditType.Update && o.NewFullPath == null));

			// Every node flagged IsEdited becomes an add entry if new, or an update entry
			// otherwise. The RemoveAll above keeps a retried save from recording the same node
			// twice.
			var editList = GetTreeItems(DispUserProductTreeList).Where(o => (o.IsEdited));
			foreach (var tree in editList)
			{
				var userProductEdit = new UserProductEdit();

				if (tree.IsNewItem)
				{
					userProductEdit.SetAddData(tree);
				}
				else
				{
					userProductEdit.SetUpdateData(tree);
				}
				UserProductEditList.Add(userProductEdit);
			}
		}

		/// <summary>
		/// 編集中の情報を元データに反映させる処理
		/// </summary>
		/// <returns></returns>
		private bool ReflectEditTreeItems()
		{
			// 編集中のインデックスファイルの内容を取得
			var itemList = GetTreeItems(UserProductTreeList.First()).ToList();

			// 削除ファイルの情報を更新
			foreach (var edit in UserProductEditList.Where(o => o.Type == UserProductEdit.EditType.Delete))
			{
				// Deletes are replayed first, then adds, moves and updates. The node list is
				// rebuilt after adds and after moves because those change the tree. Any entry
				// whose target is not found in the reloaded tree makes the replay return false,
				// leaving earlier changes applied to that tree.
				UserProductTree findTree;
				if (edit.IsFolder)
				{
					// フォルダの場合はフルパスと名称を元に検索
					findTree = itemList.Where(o => (o.FullPath == edit.TargetFullPath && o.Name == edit.TargetName)).FirstOrDefault<UserProductTree>();
				}
				else
				{
					// 掲載画像の場合はIDで検索
					findTree = itemList.Where(o => (o.UserProductItem.Id == edit.NewTreeItem.UserProductItem.Id)).FirstOrDefault<UserProductTree>();
				}

				if (findTree != null)
				{
					var parentTree = findTree.Parent;
					if (parentTree != null)
					{
						parentTree.Children.Remove(findTree);

						if (Message == null)
						{
							if (edit.IsFolder)
							{
								Message = string.Format(Properties.Resources.MSG_RESULT_DELETE_FOLDER, edit.TargetName);
							}
							else
							{
								Message = string.Format(Properties.Resources.MSG_RESULT_DELETE_DATA, edit.NewTreeItem.UserProductItem.Hinban);
							}
						}
					}
					else
					{
						// A found node without a parent is a root, which is not removed here, so
						// the replay fails.
						return false;
					}
				}
				else
				{
					return false;
				}
			}

			// 新規ファイルの変更情報を更新
			foreach (var edit in UserProductEditList.Where(o => o.Type == UserProductEdit.EditType.Add))
			{
				// New folders go under the folder whose DispFolder equals the recorded parent
				// path. New data go under the folder whose FullPath equals the item's DispFolder.
				UserProductTree findTree;
				if (edit.IsFolder)
				{
					// フォルダの場合は親フォルダのパスを元に検索
					findTree = itemList.Where(o => (o.IsFolder && o.DispFolder == edit.TargetParentFullPath)).FirstOrDefault<UserProductTree>();
				}
				else
				{
					// 掲載画像の場合は所属フォルダのパスで検索
					findTree = itemList.Where(o => (o.IsFolder && o.FullPath == edit.NewTreeItem.DispFolder)).FirstOrDefault<UserProductTree>();

					// 他ユーザがIDを採番している場合に備えてIDを採番し直す
					var oldID = edit.NewTreeItem.UserProductItem.Id;

					// The Id is reissued from the reloaded index and the server path is rebuilt
					// from it; the Id must have at least six characters. For example, Id
					// "123456789", ServerEdaNo 2 and a ".jpg" path give "1234/56/123456789-2.jpg"
					// and file name "123456789-2.jpg".
					edit.NewTreeItem.UserProductItem.Id = NewID();
					var subFolder = edit.NewTreeItem.UserProductItem.Id.Substring(0, 4) + "/" + edit.NewTreeItem.UserProductItem.Id.Substring(4, 2);
					var serverFileName = string.Format("{0}-{1}{2}", edit.NewTreeItem.UserProductItem.Id, edit.NewTreeItem.ServerEdaNo, Path.GetExtension(edit.NewTreeItem.UserProductItem.ServerPath));
					edit.NewTreeItem.UserProductItem.ServerPath = subFolder + "/" + serverFileName;
					edit.NewTreeItem.UserProductItem.FileName = serverFileName;
					edit.NewTreeItem.FullPath = edit.TargetParentFullPath + edit.NewTreeItem.UserProductItem.FileName + "/";
					edit.NewTreeItem.Name = edit.NewTreeItem.UserProductItem.FileName;

					// UserProductEditListを更新
					if (edit.NewTreeItem.UserProductItem.Id != oldID)
					{
						// Other edits, and the saved selection, that still carry the old Id are
						// switched to the new one, so later steps and RestoreSelectedState find
						// the item.
						foreach (var userProductEdit in UserProductEditList.Where(o => o.NewTreeItem.UserProductItem.Id == oldID))
						{
							userProductEdit.NewTreeItem.UserProductItem.Id = edit.NewTreeItem.UserProductItem.Id;
						}

						// 更新の場合はTreeItem情報も更新
						if (this._keepSelectTreeItem.UserProductItem.Id == oldID)
						{
							this._keepSelectTreeItem.UserProductItem.Id = edit.NewTreeItem.UserProductItem.Id;
						}
					}

				}

				if (findTree != null)
				{
					// A new node built from the recorded one is added; the edit entry's own node
					// is not inserted.
					var addTree = new UserProductTree(edit.NewTreeItem);
					findTree.AddChild(addTree, true, true);

					if (Message == null)
					{
						if (edit.IsFolder)
						{
							Message = string.Format(Properties.Resources.MSG_RESULT_ADD_FOLDER, edit.NewTreeItem.Name);
						}
						else
						{
							Message = string.Format(Properties.Resources.MSG_RESULT_ADD_DATA, edit.NewTreeItem.UserProductItem.Hinban);
						}

					}
				}
				else
				{
					return false;
				}
			}


			// 編集中のインデックスファイルの内容を取得
			itemList = GetTreeItems(UserProductTreeList.First()).ToList();

			// 移動ファイルの変更情報を更新
			foreach (var edit in UserProductEditList.Where(o => o.Type == UserProductEdit.EditType.Move))
			{
				UserProductTree findTree;

				if (edit.IsFolder)
				{
					// フォルダの場合はフルパスを元に検索
					findTree = itemList.Where(o => (o.IsFolder && o.DispFolder == edit.TargetFullPath)).FirstOrDefault<UserProductTree>();
				}
				else
				{
					// 掲載画像の場合はIDで検索
					findTree = itemList.Where(o => (o.UserProductItem.Id == edit.NewTreeItem.UserProductItem.Id)).FirstOrDefault<UserProductTree>();
				}


				if (findTree != null)
				{
					// 移動先のフルパスと名称を元に検索(移動先はフルパス)
					var moveTargetTree = itemList.Where(o => (o.FullPath == edit.NewFullPath && o.Name == edit.NewName)).FirstOrDefault<UserProductTree>();
					if (moveTargetTree != null)
					{
						findTree.Parent.Children.Remove(findTree);
						moveTargetTree.AddChild(findTree, true, true);

						if (Message == null)
						{
							if (edit.IsFolder)
							{
								Message = string.Format(Properties.Resources.MSG_RESULT_MOVE_FOLDER, findTree.Name);
							}
							else
							{
								Message = string.Format(Properties.Resources.MSG_RESULT_MOVE_DATA, findTree.UserProductItem.Hinban);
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

			// 編集中のインデックスファイルの内容を取得
			itemList = GetTreeItems(UserProductTreeList.First()).ToList();

			// 編集ファイルの変更情報を更新
			foreach (var edit in UserProductEditList.Where(o => o.Type == UserProductEdit.EditType.Update))
			{
				UserProductTree findTree;
				if (edit.IsFolder)
				{
					// フォルダの場合はフルパスを元に検索
					findTree = itemList.Where(o => (o.IsFolder && o.DispFolder == edit.TargetFullPath)).FirstOrDefault<UserProductTree>();
				}
				else
				{
					// 掲載画像の場合はIDで検索
					findTree = itemList.Where(o => (o.UserProductItem.Id == edit.NewTreeItem.UserProductItem.Id)).FirstOrDefault<UserProductTree>();
				}

				if (findTree != null)
				{
					// Updates overwrite the found node with the recorded node's data through Copy.
					findTree.Copy(edit.NewTreeItem);

					if (Message == null)
					{
						if (edit.IsFolder)
						{
							Message = string.Format(Properties.Resources.MSG_RESULT_EDIT_FOLDER, edit.NewTreeItem.Name);
						}
						else
						{
							Message = string.Format(Properties.Resources.MSG_RESULT_EDIT_DATA, edit.NewTreeItem.UserProductItem.Hinban);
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
		#endregion

		#region 画像登録
		private void RegistImageFile(string sourceFile, UserProductTree treeItem)
		{
			// 枝番管理
			if (treeItem.ServerEdaNo == -1)
			{
				// A ServerEdaNo of -1 means none has been issued yet, so the index issues one and
				// LocalEdaNo starts from it. Later registrations only raise LocalEdaNo, so each
				// local copy gets a new name while the server name keeps ServerEdaNo.
				treeItem.ServerEdaNo = _userProductIndex.NewEdaNo(treeItem.UserProductItem);
				treeItem.LocalEdaNo = treeItem.ServerEdaNo;
			}
			else
			{
				treeItem.LocalEdaNo++;
			}

			// 保存ファイル名を作成
			var localFileName = string.Format("{0}-{1}{2}", treeItem.UserProductItem.Id, treeItem.LocalEdaNo, Path.GetExtension(sourceFile));
			// For example, Id "123456789", ServerEdaNo 3, LocalEdaNo going from 3 to 4 and a
			// ".png" source give local "123456789-4.png" and server "123456789-3.png".
			var serverFileName = string.Format("{0}-{1}{2}", treeItem.UserProductItem.Id, treeItem.ServerEdaNo, Path.GetExtension(sourceFile));

			var dirLevel = treeItem.UserProductItem.GetFolderLevel();
			var localBaseDir = Path.Combine(MainUtilVM.Instance.DataDirectory, UserProductIndexVM.USER_TOROKU);
			var serverBaseDir = string.Join("/", dirLevel);

			// Local copies live under DataDirectory, then USER_TOROKU, then the item's folder
			// levels. The directory is created when missing.
			var serverDir = Path.Combine(localBaseDir, serverBaseDir);
			if (!Directory.Exists(serverDir))
			{
				Directory.CreateDirectory(serverDir);
			}

			// 強制的に保存する
			var copyFileName = Path.Combine(serverDir, localFileName);
			// Overwriting is allowed, so copying to an existing name does not throw.
			File.Copy(sourceFile, copyFileName, true);

			// 属性を取得
			// ReadOnlyだった場合保存するときに失敗する
			var fileAttributes = File.GetAttributes(copyFileName);
			if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
			{
				File.SetAttributes(copyFileName, fileAttributes & ~FileAttributes.ReadOnly);
			}

			// 情報を更新
			treeItem.UserProductItem.ServerPath = serverBaseDir + "/" + serverFileName;
			// LocalImageFile marks the node for upload at the next save and makes
			// GetBitmapImageTreeItem show the local copy.
			treeItem.LocalImageFile = copyFileName;
			treeItem.UserProductItem.FileName = serverFileName;
		}

		#endregion

		#region UserProductTreeLocalの送り状更新メソッド
		/// <summary>
		/// フォルダ一括更新
		/// </summary>
		/// <param name="treeItem"></param>
		private void BatchChangeExecute(UserProductTree treeItem)
		{
			//掲載開始日付の場合の処理
			if (treeItem.IsBatchChangeOpenDate)
			{
				// Each date is applied only when its flag is on and a date was picked. Each date's
				// own subfolder flag decides whether nested folders are included.
				if (treeItem.BatchChangeOpenDate != null)
				{
					BatchChangeOpenDate(treeItem, (DateTime)treeItem.BatchChangeOpenDate, treeItem.IsBatchChangeOpenDateSubFolder);
				}
			}

			// 有効期限の場合の処理
			if (treeItem.IsBatchChangeExpirationDate)
			{
				if (treeItem.BatchChangeExpirationDate != null)
				{
					BatchChangeExpirationDate(treeItem, (DateTime)treeItem.BatchChangeExpirationDate, treeItem.IsBatchChangeExpirationDateSubFolder);
				}
			}

		}

		/// <summary>
		/// 指定したフォルダ内の掲載開始日付を一括で変更する
		/// </summary>
		/// <param name="treeItem">掲載開始日付一括変換を行うフォルダ</param>
		/// <param name="openDate">設定する掲載開始日付</param>
		/// <param name="isApplySubFolder">サブフォルダを反映させるか</param>
		private void BatchChangeOpenDate(UserProductTree treeItem, DateTime openDate, bool isApplySubFolder)
		{
			foreach (var item in treeItem.Children)
			{
				if (!item.IsFolder)
				{
					// 操作対象品番がログインユーザが編集可能な部門の場合のみ送り状更新を行う
					var division = item.UserProductItem.EntryDepart;
					var ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
					var isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();
					// Only data items whose entry department the current user may edit are
					// changed. Other items in the same folder keep their date.
					if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
					{
						item.UserProductItem.OpenDate = openDate;
					}
				}
			}

			// サブフォルダも反映
			if (isApplySubFolder)
			{
				// The recursion visits every child, data nodes included, and repeats the same
				// filtered update one level down.
				foreach (var childItem in treeItem.Children)
				{
					BatchChangeOpenDate(childItem, openDate, isApplySubFolder);
				}
			}
		}

		/// <summary>
		/// 指定したフォルダ内の有効期限を一括で変更する
		/// </summary>
		/// <param name="treeItem">有効期限一括変換を行うフォルダ</param>
		/// <param name="expirationDate">設定する有効期限</param>
		/// <param name="isApplySubFolder">サブフォルダを反映させるか</param>
		private void BatchChangeExpirationDate(UserProductTree treeItem, DateTime expirationDate, bool isApplySubFolder)
		{
			foreach (var item in treeItem.Children)
			{
				if (!item.IsFolder)
				{
					// 操作対象品番がログインユーザが編集可能な部門の場合のみ送り状更新を行う
					var division = item.UserProductItem.EntryDepart;
					var ninsiki = MainUtilVM.Instance.DpUserInfo.GetNinsiki();
					var isInternalUser = MainUtilVM.Instance.DpUserInfo.IsInternalUser();
					if (DpSettings.Instance.CheckEditableDivision(division, ninsiki, isInternalUser))
					{
						item.UserProductItem.ExpirationDate = expirationDate;
					}
				}
			}

			// サブフォルダも反映
			if (isApplySubFolder)
			{
				foreach (var childItem in treeItem.Children)
				{
					BatchChangeExpirationDate(childItem, expirationDate, isApplySubFolder);
				}
			}
		}
		#endregion

		#region フォルダ情報の更新
		/// <summary>
		/// 編集しているフォルダ以下のパス情報を一括変更
		/// </summary>
		/// <param name="treeItem"></param>
		private void UpdateFolderPath(UserProductTree treeItem)
		{
			// A snapshot taken before the path changes supplies the old values for a rename entry.
			UserProductTree oldTreeItem = new UserProductTree(treeItem);

			// フォルダパスを再設定
			if (treeItem.Parent != null)
			{
				// Paths end with a slash: parent "/a/" and name "b" give "/a/b/", and a root named
				// "top" gives "/top/".
				treeItem.FullPath = treeItem.Parent.FullPath + treeItem.Name + @"/";
			}
			else
			{
				// トップフォルダは"/" + 名称
				treeItem.FullPath = string.Format(@"/{0}/", treeItem.Name);
			}
			if (treeItem.UserProductItem != null)
			{
				if (treeItem.IsFolder)
				{
					// 保存情報と常設フォルダが異なる場合は更新
					if (treeItem.DispFolder != treeItem.FullPath)
					{
						treeItem.DispFolder = treeItem.FullPath;
						treeItem.IsEdited = true;

						// New and moved folders are already recorded as add or move entries, so
						// only existing, unmoved folders get a rename entry.
						if (!treeItem.IsNewItem && !treeItem.IsMoveItem)
						{
							// 変更情報の追加
							UserProductEdit edit = new UserProductEdit();
							edit.SetRenameData(oldTreeItem, treeItem);
							UserProductEditList.Add(edit);
						}
					}
				}
				else
				{
					// 保存情報と常設フォルダが異なる場合は更新
					if (treeItem.DispFolder != treeItem.Parent.FullPath)
					{
						// Data items take their parent's new path as DispFolder and are flagged
						// edited, so GetEditTreeItems records them as updates.
						treeItem.DispFolder = treeItem.Parent.FullPath;
						treeItem.IsEdited = true;
					}
				}
			}

			foreach (var childItem in treeItem.Children)
			{
				// Recurses through the whole subtree, so every descendant of a renamed folder gets
				// a new path.
				UpdateFolderPath(childItem);
			}
		}
		#endregion

		#region バーチャルクラウドの操作
		/// <summary>
		/// インデックスファイルをバーチャルクラウドにアップロード(検索用)
		/// </summary>
		/// <param name="topItem"></param>
		/// <returns></returns>
		private async Task<bool> UpdateIndexFile(UserProductTree topItem)
		{
			// インデックスファイルのバックアップ
			if (!await _userProductIndex.BackupIndex())
			{
				// The server index is backed up before it is overwritten. A failed backup stops
				// the save before any upload.
				MessageBox.Show(_userProductIndex.Message);
				return false;
			}

			var itemList = GetTreeImages(topItem).ToList();

			// The index contents are replaced with every item in the tree, folder items included,
			// and then uploaded.
			_userProductIndex.ReplaceItems(itemList);
			if (!await _userProductIndex.UploadIndex())
			{
				MessageBox.Show(_userProductIndex.Message);
				return false;
			}
			return true;
		}
		#endregion
		#region ランダムID作成
		/// <summary>
		/// ランダムID作成
		/// </summary>
		/// <returns></returns>
		private String NewID()
		{
			return _userProductIndex.NewID();
		}
		#endregion

		#region インデックスファイル取得
		/// <summary>
		/// バーチャルクラウドからローカルにインデックスファイルを取得
		/// </summary>
		/// <returns></returns>
		private async Task<bool> GetUserProductItemIndex()
		{
			var sw = Stopwatch.StartNew();

			// 処理中表示
			var busyIndicator = new DefaultBusyIndicatorVM { CanCancel = false };
			busyIndicator.UseDefaultProgressBar = false;
			MainUtilVM.Instance.BusyContentViewModel = busyIndicator;
			MainUtilVM.Instance.BeginGlobalBusy();

			try
			{
				var sw2 = Stopwatch.StartNew();
				// The index object is created once and reused. Each call reloads it from the
				// server and rebuilds both tree lists from scratch, discarding all node state.
				if (_userProductIndex == null)
				{
					_userProductIndex = new UserProductIndexVM(MainUtilVM.Instance.DpUserInfo);
				}
				await _userProductIndex.LoadIndex();
				sw2.Stop();

				sw2.Restart();
				CreateUserProductTreeList();
				sw2.Stop();
			}
			finally
			{
				MainUtilVM.Instance.EndGlobalBusy();
			}
			sw.Stop();
			return true;
		}

		private void SetDispTree()
		{
			// The display list becomes the same collection as UserProductTreeList, so edits in the
			// view act on the loaded tree directly.
			this.DispUserProductTreeList = UserProductTreeList;
			OnPropertyChanged(() => DispUserProductTreeList);
		}
		#region バーチャルクラウドのインデックスをダウンロードして再構築
		/// <summary>
		/// バーチャルクラウドのインデックスをダウンロードして再構築
		/// </summary>
		/// <returns></returns>
		private async Task<bool> ReloadUserProductItemIndex(bool isSaveState = true)
		{
			// Saving state first lets the selection and expansion survive the rebuild. With
			// isSaveState false, the snapshot from an earlier call is restored instead.
			if (isSaveState)
			{
				// Treeの状態を退避
				SaveSelectedState();
			}

			// インデックスファイルを再取得
			await GetUserProductItemIndex();

			// Treeの状態をリストア
			RestoreSelectedState();

			return true;
		}
		#endregion
		#region Tree内のItemをソート
		/// <summary>
		/// Tree内のItemをソート
		/// </summary>
		/// <param name="treeList"></param>
		private void SortTreeList(ObservableCollection<UserProductTree> treeList)
		{
			var itemList = GetTreeItems(treeList).ToList();
			foreach (var tree in itemList)
			{
				if (tree.Children != null)
				{
					// The node list was copied first, so sorting children does not disturb the
					// walk.
					tree.SortChild();
				}
			}
		}
		#endregion
		/// <summary>
		/// Tree内のOLD情報をクリア
		/// </summary>
		/// <param name="treeList"></param>
		private void ClearEditInfoTreeList(ObservableCollection<UserProductTree> treeList)
		{
			var itemList = GetTreeItems(treeList).ToList();
			foreach (var tree in itemList)
			{
				tree.ClearEditInfo();
			}
		}
		#region ユーザ登録小組Treeを作成
		/// <summary>
		/// ユーザ登録小組Treeを作成
		/// </summary>
		private void CreateUserProductTreeList()
		{
			var userProductWorkVM = new List<UserProductItemVM>();
			// The index's item list is copied into a new list before the tree is built from it.
			userProductWorkVM.AddRange(_userProductIndex.UserProductItemList);

			UserProductTreeList = CreateUserProductTreeList(userProductWorkVM);

			// 一覧表示用リストに値を追加する
			SetDispTree();
		}

		private ObservableCollection<UserProductTree> CreateUserProductTreeList(List<UserProductItemVM> userProductItemList)
		{
			var tree = new ObservableCollection<UserProductTree>();

			// ツリー用にフォルダの編集をする
			foreach (UserProductItemVM userProductItemVM in userProductItemList)
			{
				// Folder paths are normalised to start and end with '/'. Items with no folder get
				// null and are left out of the tree.
				userProductItemVM.FormatedFolder = FormatFolderPath(userProductItemVM.Folder);
			}

			// フォルダ単位比較用リストの作成
			var compareList = userProductItemList
				.Where(o => o.FormatedFolder != null)
				.OrderBy(f => f.FormatedFolder)
				.ThenBy(f => f.Hinban)
				.ToList();

			// 重複しないフォルダリストを作成
			var pathList = new List<string>();
			// Items are ordered by folder, then Hinban, and the distinct folder paths are taken
			// from them. When there are none, a single root named _topFolderName is made.
			var folderPathList = compareList.Select(f => f.FormatedFolder).GroupBy(f => f).Select(f => f.Key);

			pathList.AddRange(folderPathList);
			if (pathList.Count() == 0)
			{
				pathList.Add(_topFolderName);
			}

			// フォルダパスを作成
			foreach (String folderPath in pathList)
			{
				// Splitting "/a/b/" gives an empty part, "a", "b" and another empty part. Empty
				// parts are skipped; "a" is found or added among the roots and "b" under it, so
				// shared prefixes reuse existing nodes.
				var folderList = folderPath.Split('/');

				UserProductTree treeItem = null;

				// フォルダの展開
				var folderLevel = 0;
				foreach (var folder in folderList)
				{
					if (folder == String.Empty)
					{
						continue;
					}

					UserProductTree workItem = null;

					// トップはルートに追加
					if (folderLevel == 0)
					{
						foreach (var item in tree)
						{
							if (item.Name == folder)
							{
								workItem = item;
								treeItem = workItem;
							}
						}

						// 一致するアイテムがない場合は追加
						if (workItem == null)
						{
							var folderTreeWork = new UserProductTree(folder);
							tree.Add(folderTreeWork);
							treeItem = folderTreeWork;
						}
					}
					else
					{
						foreach (var item in treeItem.Children)
						{
							if (item.Name == folder)
							{
								workItem = item;
								treeItem = workItem;
							}
						}

						// 一致するアイテムがない場合は追加
						if (workItem == null)
						{
							var folderTreeWork = new UserProductTree(folder);
							treeItem.AddChild(folderTreeWork, true, false);
							treeItem = folderTreeWork;
						}
					}
					folderLevel++;
				}
			}

			// Folders are sorted by FullPath, the same order as compareList, so one index can walk
			// both. Each folder takes the consecutive items whose folder equals its path and stops
			// at the first that differs.
			var itemWork = GetTreeItems(tree).ToList().OrderBy(f => f.FullPath).ToList();

			int compareListIndex = 0;
			foreach (UserProductTree treeItem in itemWork)
			{
				for (; compareListIndex < compareList.Count(); compareListIndex++)
				{
					UserProductItemVM matchItem = compareList.ElementAt(compareListIndex);
					if (treeItem.FullPath != matchItem.FormatedFolder)
					{
						break;
					}

					// An item with an empty Id carries the folder's own data. An item with an Id
					// becomes a data child of the folder.
					if (String.IsNullOrEmpty(matchItem.Id))
					{
						// フォルダのパス情報(データはなし)
						treeItem.UserProductItem = matchItem;
					}
					else
					{
						// 画像を表示するためのアイテム作成とフォルダへの追加
						UserProductTree dataTreeItem = new UserProductTree(matchItem);
						treeItem.AddChild(dataTreeItem, false, false);
					}
				}
			}

			// Folders with no folder entry in the index get a new item holding their path. The
			// entry department comes from the first data item found below, so editability checks
			// have a value to compare.
			foreach (UserProductTree treeItem in itemWork.Where(o => o.IsFolder == true && o.UserProductItem == null))
			{
				Lorvolin.LuminousPlanner.Common.Service.UserProductItem workItem = new Common.Service.UserProductItem();
				workItem.Folder = treeItem.FullPath;

				// 材料品番の可否判定に利用
				var child = GetTreeItems(treeItem).ToList().Where(o => !o.IsFolder).FirstOrDefault();
				if (child != null)
				{
					workItem.EntryDepart = child.UserProductItem.EntryDepart;
					workItem.EntryDate = DateTime.Now;
					workItem.UpDate = DateTime.Now;
				}

				treeItem.UserProductItem = new UserProductItemVM(workItem);
			}

			// 編集権限がない場合はトップフォルダの登録情報をクリアする
			if (!_isEditableTopFolder)
			{
				foreach (var treeItem in tree)
				{
					treeItem.UserProductItem.EntryDepart = string.Empty;
					treeItem.UserProductItem.UpdateDepart = string.Empty;
					treeItem.UserProductItem.EntryDate = DateTime.MinValue;
					treeItem.UserProductItem.UpDate = DateTime.MinValue;
				}
			}

			// ソートをしてツリーに追加
			SortTreeList(tree);
			return tree;
		}
		#endregion
		#region フォルダの書式設定
		/// <summary>
		/// フォルダの書式設定
		/// </summary>
		/// <param name="folderPath"></param>
		/// <returns></returns>
		private String FormatFolderPath(String folderPath)
		{
			if (String.IsNullOrEmpty(folderPath))
			{
				return null;
			}

			string repFolderPath = folderPath;

			// For example, "a/b" becomes "/a/b/", while "/a/b/" is returned unchanged; null or
			// empty input gives null.
			if (repFolderPath.Substring(0, 1) != "/")
			{
				repFolderPath = "/" + repFolderPath;
			}
			if (repFolderPath.Substring(repFolderPath.Length - 1, 1) != "/")
			{
				repFolderPath = repFolderPath + "/";
			}
			return repFolderPath;
		}
		#endregion
		#region 重複品番チェック
		/// <summary>
		/// 編集対象品番が、既存データに含まれていないかチェック/
		/// </summary>
		private async Task<bool> CheckDuplicateHinban()
		{
			// エラー条件
			// 品番が存在する
			// 品番が写本に存在する

			// UserProductIndex内での品番重複確認
			var result = true;
			// The lazy node query is walked again for every lookup. Each added or updated item is
			// found by Id in the reloaded tree, and the check stops at the first conflict.
			var itemList = GetTreeItems(DispUserProductTreeList.First());
			foreach (var edit in UserProductEditList)
			{
				if (edit.Type == UserProductEdit.EditType.Add || edit.Type == UserProductEdit.EditType.Update)
				{
					UserProductTree findTree;

					findTree = itemList.Where(o => (o.UserProductItem.Id == edit.NewTreeItem.UserProductItem.Id)).FirstOrDefault<UserProductTree>();

					if (findTree != null)
					{
						// 自身のIDを除いて重複の確認
						var findId = findTree.UserProductItem.Id;
						var findHinban = findTree.UserProductItem.Hinban;
						// Other nodes' Hinban values are trimmed before comparing, but the edited
						// one is not; for example, an existing "X1 " clashes with an edited "X1".
						if (itemList.Any(o => o.UserProductItem.Hinban.Trim() == findHinban && o.UserProductItem.Id != findId))
						{
							Message = Properties.Resources.ERROR_MSG_USED_INDEX_HINBAN;
							result = false;
							findTree.IsEdited = true;
							break;
						}

						// ミデア
						var midea = new MIDEA_Access();
						// A non-null result from MIDEA_Access.SearchItem_Util for the Hinban also
						// counts as a duplicate.
						var midea_data = await midea.SearchItem_Util(MainUtilVM.Instance.DpUserInfo, findHinban);
						if (midea_data != null)
						{
							Message = Properties.Resources.ERROR_MSG_USED_MIDEA_HINBAN;
							result = false;
							findTree.IsEdited = true;
							break;
						}
					}
				}

				if (result == false)
				{
					break;
				}
			}

			return result;
		}
		#endregion
		#endregion

		#region Drag&Drop関連
		/// <summary>
		/// ドラッグプレビューウインドウを新規作成
		/// </summary>
		/// <param name="visual"></param>
		private void CreateDragPreviewWindow(Visual visual)
		{
			// 他のウインドウを破棄する
			DestroyDragPreviewWindow();

			// 新しくウインドウを作る
			_dragPreviewWindow = new DragPreviewWindow(visual);
		}

		/// <summary>
		/// ドラッグプレビューウインドウの破棄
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
		/// ドロップ直後
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnDrop(object sender, DragEventArgs e)
		{
			// The event is marked handled first. Then the drop target row and the dragged node are
			// resolved; any missing piece ends the drop without change.
			e.Handled = true;
			var targetItem = GetTargetItemControl(sender, e.OriginalSource);
			if (targetItem == null)
			{
				return;
			}

			var tree = targetItem.DataContext as UserProductTree;
			if (tree == null)
			{
				return;
			}

			// The payload passed to DoDragDrop in OnPreviewMouseMove is a UserProductTree, read
			// back here by type.
			var dragTree = e.Data.GetData(typeof(UserProductTree)) as UserProductTree;
			if (dragTree == null)
			{
				return;
			}

			MoveExecute(dragTree, tree);
		}

		/// <summary>
		/// ドラッグ開始位置記憶
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var control = GetTargetItemControl(sender, e.OriginalSource);
			if (control == null)
			{
				_dragSource = null;
			}
			else
			{
				// A drag can start only from an element whose node and whole subtree are editable.
				// Otherwise the drag source is cleared.
				if (!CheckEditableItem(control, true))
				{
					_dragSource = null;
				}
				else
				{
					// Position is taken relative to the root element (null argument), so it
					// compares directly with the positions read during mouse moves.
					_dragPoint = e.GetPosition(null);
					_dragSource = e.OriginalSource;
				}
			}
		}

		/// <summary>
		/// ドラッグ移動判定
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnPreviewMouseMove(object sender, MouseEventArgs e)
		{
			// ドラッグ直前の位置
			Point currentPoint = e.GetPosition(null);

			// ドラッグ開始位置とドラッグ直前の位置の差
			Vector diff = _dragPoint - currentPoint;

			// ドラッグ座標がしきい値を上回っているか
			if (e.LeftButton == MouseButtonState.Pressed && _dragSource != null)
			{
				// A drag starts once the pointer moves further than the system minimum drag
				// distance on either axis while the left button is held.
				if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
					Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
				{
					object dragTarget = null;

					// ツリーのドラッグ情報取得
					var itemControl = VisualHelper.GetNearestContainerFromParent<TreeViewItem>(_dragSource as FrameworkElement);
					if (itemControl != null)
					{
						var objectContent = VisualHelper.GetNearestContainerFromChildren<ContentPresenter>(itemControl, 0).First();

						CreateDragPreviewWindow(objectContent);
						dragTarget = itemControl.DataContext;
					}

					// テーブルのドラッグ情報取得
					var itemImageControl = VisualHelper.GetNearestContainerFromParent<ListBoxItem>(_dragSource as FrameworkElement);
					if (itemImageControl != null)
					{
						var objectContent = VisualHelper.GetNearestContainerFromChildren<ContentPresenter>(itemImageControl, 0).First();

						CreateDragPreviewWindow(objectContent);
						var imageData = (KeyValuePair<string, Tuple<BitmapImage, string, bool>>)itemImageControl.DataContext;
						dragTarget = SearchTreeItem(imageData.Key);
					}

					if (dragTarget != null)
					{
						// DoDragDrop runs the drag until it ends. OnQueryContinueDrag keeps the
						// preview window at the mouse meanwhile.
						DragDrop.DoDragDrop(sender as FrameworkElement, dragTarget, DragDropEffects.Move);

						e.Handled = true;
					}
				}
			}
		}

		/// <summary>
		/// ドラッグ中
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			// ドラッグ中にイベント発生
			// 1.ドラッグ中にキーが変更された
			// 2.マウスが動いた
			// 3.ドラッグ中のマウスボタンが変更された
			// ドラッグするデータがあれば、ドラッグ中のウインドウを表示
			if (!e.KeyStates.HasFlag(DragDropKeyStates.LeftMouseButton) || e.EscapePressed || e.Action == DragAction.Cancel || e.Action == DragAction.Drop)
			{
				// Releasing the left button, pressing Escape, or a cancel or drop ends the drag:
				// the preview is destroyed and the source is forgotten.
				DestroyDragPreviewWindow();
				_dragSource = null;
			}
			else
			{
				if (_dragPreviewWindow != null)
				{
					_dragPreviewWindow.Show();

					// ウインドウの表示位置を更新
					_dragPreviewWindow.UpdateWindowLocationToMousePosition();
				}

			}
		}

		/// <summary>
		/// ドラッグ操作時、TreeView の一番下か一番上でドラッグしていたら
		/// ScrollViewer の VerticalOffset を増減させてスクロールする
		/// </summary>
		/// <example>
		/// <![CDATA[
		/// PreviewDragOver="OnPreviewDragOver"
		/// ]]>
		/// </example>
		public void OnPreviewDragOver(object sender, DragEventArgs e)
		{
			var treeView = sender as TreeView;
			if (treeView != null)
			{
				var scrollViewer = VisualHelper.GetNearestContainerFromChildren<ScrollViewer>(treeView, 0).FirstOrDefault();
				if (scrollViewer != null)
				{
					// Within 20 units of the top or bottom edge, the view scrolls by 5 per event.
					// For example, at Y=15 an offset of 100 becomes 95, and at Y=385 in a 400-high
					// viewer it becomes 105.
					const double scrollMargin = 20.0;
					const double scrollOffset = 5.0;

					Point point = e.GetPosition(scrollViewer);
					double offset = scrollViewer.VerticalOffset;
					double newOffset = offset;
					if (point.Y <= scrollMargin)
					{
						// 表示領域内の一番上なので、VerticalOffset を scrollOffset 分だけ減らします
						newOffset = offset - scrollOffset;
					}
					else if (point.Y >= scrollViewer.ActualHeight - scrollMargin)
					{
						// 表示領域内の一番下なので、VerticalOffset を scrollOffset 分だけ増やします
						newOffset = offset + scrollOffset;
					}

					// Scroll
					scrollViewer.ScrollToVerticalOffset(newOffset);
				}
			}

			// Drops are refused on data rows, on a dragged folder or any of its descendants, and,
			// for a dragged data item, on its current parent folder. Other targets keep the
			// default effects.
			var targetItem = GetTargetItemControl(sender, e.OriginalSource);

			// ドラッグ中
			if (targetItem is TreeViewItem)
			{
				// ドラッグの条件
				// 1.移動先はフォルダ
				// 2.ドラッグ元がフォルダの場合は、ドラッグの親はドロップ対象外
				// 3.ドラッグ元がファイルの場合は、ドラッグの親はドロップ対象外

				var tree = targetItem.DataContext as UserProductTree;
				if (!tree.IsFolder)
				{
					e.Effects = DragDropEffects.None;
					e.Handled = true;
				}

				// ドラッグ中の親フォルダを除く
				var dragTree = e.Data.GetData(typeof(UserProductTree)) as UserProductTree;
				if (dragTree == null)
				{
					return;
				}

				// ドラッグがフォルダの場合は自身と配下は除く
				if (dragTree.IsFolder && GetTreeItems(dragTree).Contains(tree))
				{
					e.Effects = DragDropEffects.None;
					e.Handled = true;
				}

				// ドラッグ元が画像の場合は、画像の直下のフォルダはドラッグ不可
				if (!dragTree.IsFolder && tree == dragTree.Parent)
				{
					e.Effects = DragDropEffects.None;
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// ドラッグ先のアイテムを取得
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="originalSource"></param>
		/// <returns></returns>
		private FrameworkElement GetTargetItemControl(object sender, object originalSource)
		{
			FrameworkElement targetItem = null;

			// Finds the nearest tree row and the nearest list entry around the event source. When
			// both exist, the list entry is returned; sender is not used.
			var folderItemControl = VisualHelper.GetNearestContainer<TreeViewItem>(originalSource as UIElement);
			if (folderItemControl != null)
			{
				targetItem = folderItemControl;
			}

			var imageItemControl = VisualHelper.GetNearestContainer<ListBoxItem>(originalSource as UIElement);
			if (imageItemControl != null)
			{
				targetItem = imageItemControl;
			}

			return targetItem;
		}
		#endregion
	}
}
