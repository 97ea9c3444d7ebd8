/*
 * Looks up one product by its code in the product master over HTTP and returns the raw response
 * body, with a blank code and a 404 reply both mapped to null.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Lorvolin.LuminousPlanner.Common;

namespace Lorvolin.LuminousPlanner.Service
{
    /// <summary>
    /// MIDEA（商品マスタ）へのアクセス
    /// </summary>
    public class MIDEA_Access
    {
        /// <summary> 共有のクライアント </summary>
        private static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// 品番の商品を検索し、その内容を返す（登録されていない場合はnull）
        /// </summary>
        public async Task<string> SearchItem_Util(DpUserInfo userInfo, string hinban)
        {
            // 品番の無い商品は登録されていない
            if (string.IsNullOrWhiteSpace(hinban))
            {
                return null;
            }

            Uri uri = new Uri(new Uri(DpSettings.Instance.MideaAddress.TrimEnd('/') + "/"), Uri.EscapeDataString(hinban));
            using (HttpResponseMessage response = await _client.GetAsync(uri))
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                // Any other non-success status throws HttpRequestException here.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
