/*
 * Keeps a folder's CSV index on VA Cloud as a list of item view models and manages its
 * read-modify-write cycle. LoadIndex downloads the index to a local copy, splits it with ParseCsv
 * and maps each row by header name onto a new TModel, which the subclass's factory wraps.
 * ReplaceItems swaps in the rows of one tree, and UploadIndex writes every property of each item
 * back as CSV. LockIndex and UnlockIndex guard the cycle with a lock folder, and the object
 * records whether it holds the lock in _isLocked. BackupIndex relies on the local copy and the
 * missing flag left by the last LoadIndex, and NewID and NewEdaNo work from whatever Items
 * currently holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;
using Lorvolin.LuminousPlanner.Service;
using Lorvolin.LuminousPlanner.WebDAVUtil.Properties;

namespace Lorvolin.LuminousPlanner.WebDAVUtil.ViewModels.ViewModelWrappers
{
    /// <summary>
    /// VA Cloud上のインデックスファイル（Index.csv）
    /// 見出し行に続いて、データ1件またはフォルダ1件（IDが空）につき1行
    /// </summary>
    public abstract class IndexVM<TModel, TItem>
        where TModel : IndexItem, new()
        where TItem : IndexItemVM
    {
        #region クラス定数

        /// <summary> インデックスファイル名 </summary>
        private const string INDEX_FILE = "Index.csv";

        /// <summary> ロックフォルダ名（作成できたユーザがロックを持つ） </summary>
        private const string LOCK_FOLDER = "Index.lock/";

        /// <summary> バックアップフォルダ名 </summary>
        private const string BACKUP_FOLDER = "Backup/";

        /// <summary> 日時の書式 </summary>
        private const string DATE_FORMAT = "yyyy/MM/dd HH:mm:ss";

        #endregion

        #region フィールド

        /// <summary> VA Cloud上のフォルダのパス </summary>
        private readonly string _folderPath;

        /// <summary> 保存するツリーが社内向けか </summary>
        private readonly bool _isSyanai;

        /// <summary> データモデルからVMを作成する処理 </summary>
        private readonly Func<TModel, TItem> _createItem;

        /// <summary> 読み込んだインデックスファイルのローカルコピー（インデックスが無い場合はnull） </summary>
        private string _loadedIndexFile;

        /// <summary> 読み込み時にインデックスファイルが存在しなかったか（取得に失敗した場合はfalse） </summary>
        private bool _isIndexMissing;

        /// <summary> このオブジェクトがロックを持っているか </summary>
        private bool _isLocked;

        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected IndexVM(string folderPath, bool isSyanai, Func<TModel, TItem> createItem)
        {
            _folderPath = folderPath;
            _isSyanai = isSyanai;
            _createItem = createItem;
            // Starting with an empty list lets NewID, ReplaceItems and UploadIndex run even when
            // LoadIndex was never called.
            Items = new List<TItem>();
        }

        /// <summary> データ・フォルダの一覧 </summary>
        protected List<TItem> Items { get; private set; }

        /// <summary> 失敗した理由 </summary>
        public string Message { get; private set; }

        /// <summary>
        /// インデックスファイルを読み込む（存在しない場合は空の一覧）
        /// </summary>
        public async Task LoadIndex()
        {
            VACloudEx vaCloud = new VACloudEx();
            // GetAsync yields the path of a local copy, which is read from disk below and later
            // uploaded as the backup; null means nothing was fetched.
            _loadedIndexFile = await vaCloud.GetAsync(_folderPath + INDEX_FILE, false);
            // Cleared before any early return, so a missing or failed index leaves no items from
            // an earlier load.
            Items = new List<TItem>();
            if (_loadedIndexFile == null)
            {
                // A null download has two causes: the file really doesn't exist, so BackupIndex
                // may go on, or it exists but couldn't be fetched, which BackupIndex treats as a
                // failure.
                _isIndexMissing = !await vaCloud.Exists(_folderPath + INDEX_FILE);
                return;
            }

            List<List<string>> rows = ParseCsv(File.ReadAllText(_loadedIndexFile));
            // An empty file has no header row and yields no items.
            if (rows.Count == 0)
            {
                return;
            }

            // 見出し行の列名に対応するプロパティに値を設定する
            PropertyInfo[] columns = rows[0].Select(o => typeof(TModel).GetProperty(o)).ToArray();
            // Header names without a matching TModel property give null entries, so those columns
            // are skipped; because fields are matched by name, column order in the file doesn't
            // matter.
            foreach (List<string> row in rows.Skip(1))
            {
                TModel model = new TModel();
                // A row shorter than the header leaves the remaining properties at their defaults,
                // and fields beyond the header are ignored.
                for (int i = 0; i < columns.Length && i < row.Count; i++)
                {
                    // Empty fields are assigned only to string properties, as ""; other types keep
                    // their default, so a nullable property stays null.
                    if (columns[i] != null && (row[i] != string.Empty || columns[i].PropertyType == typeof(string)))
                    {
                        // Convert.ChangeType can't target Nullable<T> directly, so the underlying
                        // type is used: for an int? column the text "12" becomes 12. A field that
                        // doesn't parse as its type throws out of LoadIndex.
                        Type type = Nullable.GetUnderlyingType(columns[i].PropertyType) ?? columns[i].PropertyType;
                        columns[i].SetValue(model, Convert.ChangeType(row[i], type, CultureInfo.InvariantCulture));
                    }
                }
                Items.Add(_createItem(model));
            }
        }

        /// <summary>
        /// インデックスファイルをロックする（他のユーザがロックしている場合はfalse）
        /// </summary>
        public async Task<bool> LockIndex()
        {
            // Repeated calls by the lock holder succeed without touching the server.
            if (_isLocked)
            {
                return true;
            }

            VACloudEx vaCloud = new VACloudEx();
            // The index folder is created first, and its result is ignored because it may already
            // exist, so the lock folder below fails only on an existing lock or a server error.
            await vaCloud.MkDir(_folderPath);

            // フォルダの作成は不可分なので、作成できた一人だけがロックを持つ
            _isLocked = await vaCloud.MkDir(_folderPath + LOCK_FOLDER);
            if (!_isLocked)
            {
                // After a failure, an existing lock folder means another user holds the lock;
                // otherwise the creation itself failed.
                Message = await vaCloud.Exists(_folderPath + LOCK_FOLDER) ? Resources.ERROR_MSG_LOCKED_INDEX : Resources.ERROR_MSG_FAILED_LOCK_INDEX;
            }
            return _isLocked;
        }

        /// <summary>
        /// このオブジェクトが持つロックを解除する（解除するロックが無い場合はtrue）
        /// </summary>
        public async Task<bool> UnlockIndex()
        {
            if (!_isLocked)
            {
                return true;
            }

            // On failure _isLocked stays true, so a later call tries the removal again.
            if (!await new VACloudEx().RemoveFile(_folderPath + LOCK_FOLDER))
            {
                Message = Resources.ERROR_MSG_FAILED_UNLOCK_INDEX;
                return false;
            }
            _isLocked = false;
            return true;
        }

        /// <summary>
        /// 読み込んだインデックスファイルを日時付きでバックアップフォルダに保存する（インデックスが無い場合はtrue）
        /// </summary>
        public async Task<bool> BackupIndex()
        {
            // Works only from the copy fetched by LoadIndex, so LoadIndex must run first.
            if (_loadedIndexFile == null)
            {
                // インデックスが存在するのに取得できなかった場合は、置き換えないよう失敗とする
                if (!_isIndexMissing)
                {
                    Message = Resources.ERROR_MSG_FAILED_BACKUP_INDEX;
                }
                // Returns true only when LoadIndex confirmed the file absent, since there is then
                // nothing to keep.
                return _isIndexMissing;
            }

            VACloudEx vaCloud = new VACloudEx();
            string backupFolder = _folderPath + BACKUP_FOLDER;
            await vaCloud.MkDir(backupFolder);

            // Each backup is named by local time down to milliseconds in yyyyMMddHHmmssfff form,
            // so saves made at different moments don't overwrite one another.
            string backupFile = string.Format("{0}Index_{1:yyyyMMddHHmmssfff}.csv", backupFolder, DateTime.Now);
            if (!await vaCloud.PutAsync(backupFile, _loadedIndexFile))
            {
                Message = Resources.ERROR_MSG_FAILED_BACKUP_INDEX;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 保存するツリーに表示される行を置き換える
        /// ツリーのフォルダが空の行と、一覧と異なる最上位フォルダの行は残す
        /// </summary>
        public void ReplaceItems(List<TItem> items)
        {
            // The first item that has a folder decides which top folder is replaced; items without
            // a folder don't count.
            string topFolder = items.Select(o => GetTopFolder(o)).FirstOrDefault(o => o != null);
            // Example: existing rows in "A/x", "B/y" and one with no folder, new items under
            // "A/z": topFolder is "A", so "B/y" and the folderless row stay, followed by the new
            // items. If no new item has a folder, every existing row with a folder is dropped.
            Items = Items.Where(o => GetTopFolder(o) == null || (topFolder != null && GetTopFolder(o) != topFolder)).Concat(items).ToList();
        }

        /// <summary>
        /// データ・フォルダの一覧をインデックスファイルとしてアップロードする
        /// </summary>
        public async Task<bool> UploadIndex()
        {
            // Every public TModel property becomes a column, so the header names each property
            // that LoadIndex can fill back by name.
            PropertyInfo[] columns = typeof(TModel).GetProperties();
            StringBuilder csv = new StringBuilder();
            csv.Append(string.Join(",", columns.Select(o => o.Name))).Append("\r\n");
            foreach (TItem item in Items)
            {
                // Values are read from the wrapped data model, and rows end in CRLF, which
                // ParseCsv reads as a single break.
                csv.Append(string.Join(",", columns.Select(o => ToCsvField(o.GetValue(item.DataModel))))).Append("\r\n");
            }

            // A unique temporary name keeps concurrent uploads from sharing one local file.
            string localFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            // Written as UTF-8 with a byte order mark; File.ReadAllText in LoadIndex detects that
            // mark when reading it back.
            File.WriteAllText(localFile, csv.ToString(), new UTF8Encoding(true));
            try
            {
                if (!await new VACloudEx().PutAsync(_folderPath + INDEX_FILE, localFile))
                {
                    Message = Resources.ERROR_MSG_FAILED_UPLOAD_INDEX;
                    return false;
                }
                return true;
            }
            finally
            {
                // The temporary file is removed whether the upload succeeds, fails or throws.
                File.Delete(localFile);
            }
        }

        /// <summary>
        /// 読み込んだデータで使われていない10桁のIDを返す
        /// </summary>
        public string NewID()
        {
            string id;
            do
            {
                // The upper bound is exclusive, so IDs run from 1000000000 to 9999999999 and
                // always have ten digits.
                id = Random.Shared.NextInt64(1000000000L, 10000000000L).ToString(CultureInfo.InvariantCulture);
            }
            while (Items.Any(o => o.Id == id));
            return id;
        }

        /// <summary>
        /// サーバー上のファイルの次の枝番を返す
        /// 読み込んだ同じIDのデータのサーバーパスの最後の「-」以降の番号＋1（無い場合は1）
        /// </summary>
        public int NewEdaNo(TItem item)
        {
            // Only stored rows with a non-empty ID match, so an item with an empty ID always gets
            // 1.
            TItem stored = Items.FirstOrDefault(o => !string.IsNullOrEmpty(o.Id) && o.Id == item.Id);
            if (stored == null || string.IsNullOrEmpty(stored.ServerPath) || !stored.ServerPath.Contains("-"))
            {
                return 1;
            }

            // Takes the text after the last '-' and drops the extension: "1234567890-3.png" gives
            // "3", so the result is 4; a non-numeric suffix falls back to 1.
            string edaNo = Path.GetFileNameWithoutExtension(stored.ServerPath.Substring(stored.ServerPath.LastIndexOf('-') + 1));
            int number;
            return int.TryParse(edaNo, out number) ? number + 1 : 1;
        }

        /// <summary>
        /// 画像のURLを返す
        /// </summary>
        public string GetImageUrl(TItem item)
        {
            // Plain concatenation: folder "/SamplePlan/" and server path "a/1-1.png" give
            // "/SamplePlan/a/1-1.png".
            return _folderPath + item.ServerPath;
        }

        /// <summary>
        /// 保存するツリーのフォルダの最上位フォルダ名を返す（フォルダが空の場合はnull）
        /// </summary>
        private string GetTopFolder(TItem item)
        {
            // _isSyanai picks which tree's folder is read. Empty segments are skipped, so "/A/B/"
            // gives "A", while null or "" gives null.
            return (item.GetFolder(_isSyanai) ?? string.Empty).Split('/').FirstOrDefault(o => o != string.Empty);
        }

        /// <summary>
        /// CSVの1項目に変換する
        /// </summary>
        private static string ToCsvField(object value)
        {
            string text;
            if (value is DateTime)
            {
                // A fixed invariant format keeps the file independent of the machine's culture.
                text = ((DateTime)value).ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
            }
            else
            {
                // Null becomes an empty field, which LoadIndex reads back as the property's
                // default, or "" for strings.
                text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            // He said "hi" is written as "He said ""hi""", which ParseCsv turns back into the
            // original text.
            if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
            {
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }

        /// <summary>
        /// CSVを行と項目に分割する
        /// </summary>
        private static List<List<string>> ParseCsv(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            bool isQuoted = false;

            // Single pass: while isQuoted is set, commas and line breaks are ordinary characters
            // of the field.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (isQuoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        // A doubled quote inside quotes stands for one literal quote, and the
                        // second one is skipped.
                        field.Append(c);
                        i++;
                    }
                    else
                    {
                        // A lone quote ends the quoted part, but characters after it still join
                        // the same field until a comma or a line break.
                        isQuoted = false;
                    }
                }
                else if (c == '"')
                {
                    isQuoted = true;
                }
                else if (c == ',')
                {
                    row.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    // CRLF counts as one break, and a lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }

            // Adds the last row when the text doesn't end in a line break; a trailing break adds
            // no empty row.
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
