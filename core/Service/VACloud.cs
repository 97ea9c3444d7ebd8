/*
 * Downloads files from the WebDAV server set in DpSettings into a fresh temporary folder per
 * download and remembers each local copy by absolute URL in a process-wide cache. ToUri builds
 * every request address, Download does the transfer for both this class and VACloudEx, and the
 * static client with its cookie container is shared by both.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.Service
{
    /// <summary>
    /// VA Cloud（WebDAVサーバー）からのファイル取得
    /// パスはVA Cloudのルートからの相対パス（先頭の「/」は有無を問わない）
    /// </summary>
    public class VACloud
    {
        /// <summary> 共有のクライアント（VA CloudはCookieを経由する必要があるため） </summary>
        protected static readonly HttpClient Client = new HttpClient(new HttpClientHandler() { CookieContainer = new CookieContainer() });

        /// <summary> 取得済みファイルのキャッシュ（URL → ローカルファイル） </summary>
        private static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 設定のアドレスとパスからURLを作成する
        /// </summary>
        protected static Uri ToUri(string url)
        {
            string address = DpSettings.Instance.VACloudAddress;
            return new Uri(new Uri(address.EndsWith("/") ? address : address + "/"), url.TrimStart('/'));
        }

        /// <summary>
        /// ファイルを一時フォルダにダウンロードし、そのパスを返す（存在しない場合はnull）
        /// </summary>
        public async Task<string> GetAsync(string url, bool isCache = true)
        {
            Uri uri = ToUri(url);
            string localFile;
            // A cache hit also needs the file to still exist on disk; passing isCache false forces
            // a download, whose result still replaces the cache entry.
            if (isCache && _cache.TryGetValue(uri.AbsoluteUri, out localFile) && File.Exists(localFile))
            {
                return localFile;
            }

            // URLのファイル名を保ったまま一時フォルダに保存する
            string dir = Path.Combine(Path.GetTempPath(), "WebDAVUtil", Guid.NewGuid().ToString("N"));
            // The GUID subfolder lets two URLs with the same file name coexist while each local
            // file keeps its server name.
            localFile = Path.Combine(dir, Path.GetFileName(uri.LocalPath));
            Directory.CreateDirectory(dir);
            if (!await Download(uri, localFile))
            {
                // Deleting the whole folder also removes any partly written file.
                Directory.Delete(dir, true);
                return null;
            }

            _cache[uri.AbsoluteUri] = localFile;
            return localFile;
        }

        /// <summary>
        /// ファイルをダウンロードする（取得できない場合はfalse）
        /// </summary>
        protected static async Task<bool> Download(Uri uri, string localFile)
        {
            try
            {
                using (HttpResponseMessage response = await Client.GetAsync(uri))
                {
                    // A non-success status returns false before any local file is created.
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }

                    using (FileStream stream = File.Create(localFile))
                    {
                        await response.Content.CopyToAsync(stream);
                    }
                    return true;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Only HTTP failures and cancellations or timeouts are logged and turned into
                // false; other exceptions, such as file write errors, reach the caller.
                Logger.GetLogger().Error(string.Format("VA Cloudからの取得に失敗しました({0})", uri), ex);
                return false;
            }
        }
    }
}
