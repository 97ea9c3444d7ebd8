/*
 * Adds WebDAV write operations on top of VACloud, sending PROPFIND, MKCOL, DELETE and PUT through
 * the shared cookie client. Each method reports its outcome as a bool, where both an error status
 * and a logged network failure read as false.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.Service
{
    /// <summary>
    /// VA Cloud（WebDAVサーバー）のファイル操作
    /// </summary>
    public class VACloudEx : VACloud
    {
        /// <summary>
        /// ファイルまたはフォルダが存在するか
        /// </summary>
        public async Task<bool> Exists(string url)
        {
            // Depth 0 asks about the resource alone, not its children; any 2xx reply, such as 207
            // Multi-Status, counts as existing.
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PROPFIND"), ToUri(url));
            request.Headers.Add("Depth", "0");
            return await Send(request);
        }

        /// <summary>
        /// フォルダを作成する（既に存在する場合はfalse）
        /// 既存のフォルダへのMKCOLに成功を返すサーバーもあるため、先に存在を確認する
        /// </summary>
        public async Task<bool> MkDir(string url)
        {
            if (await Exists(url))
            {
                return false;
            }
            // Reached whenever Exists returned false, which also covers an existence check that
            // failed on the network.
            return await Send(new HttpRequestMessage(new HttpMethod("MKCOL"), ToUri(url)));
        }

        /// <summary>
        /// ファイルまたはフォルダを削除する
        /// </summary>
        public async Task<bool> RemoveFile(string url)
        {
            return await Send(new HttpRequestMessage(HttpMethod.Delete, ToUri(url)));
        }

        /// <summary>
        /// ローカルファイルをアップロードする
        /// </summary>
        public async Task<bool> PutAsync(string url, string localFile)
        {
            // The file stream stays open until Send has finished the upload and is closed
            // afterwards.
            using (FileStream stream = File.OpenRead(localFile))
            {
                return await Send(new HttpRequestMessage(HttpMethod.Put, ToUri(url)) { Content = new StreamContent(stream) });
            }
        }

        /// <summary>
        /// ファイルをローカルファイルにダウンロードする（取得できない場合はfalse）
        /// </summary>
        public async Task<bool> GetFile(string url, string localFile)
        {
            // Unlike GetAsync, this neither caches nor creates a temporary folder; the caller
            // chooses and owns the target path.
            return await Download(ToUri(url), localFile);
        }

        /// <summary>
        /// 要求を送信し、成功したかを返す
        /// </summary>
        private static async Task<bool> Send(HttpRequestMessage request)
        {
            try
            {
                // Disposing the request also disposes its content, and only the response status is
                // read before the response is disposed.
                using (request)
                using (HttpResponseMessage response = await Client.SendAsync(request))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Logger.GetLogger().Error(string.Format("VA Cloudの操作に失敗しました({0} {1})", request.Method, request.RequestUri), ex);
                return false;
            }
        }
    }
}
