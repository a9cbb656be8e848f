/*
 * Provides synchronous WebClient helpers. They either GET or form-POST a URL and deserialize the
 * UTF-8 JSON reply into T with Json.NET, or download a file into a folder. Nothing here catches
 * exceptions, so network failures and unparseable JSON reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace LorroNo.Print
{
    /// <summary>
    /// HTTP 请求：GET / 表单 POST 返回的 JSON 反序列化为 T；下载文件
    /// </summary>
    public static class HttpUtil
    {
        public static T HttpGet<T>(string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return JsonConvert.DeserializeObject<T>(client.DownloadString(url));
            }
        }

        public static T HttpPost<T>(string url, IDictionary<string, string> parameters)
        {
            var form = new NameValueCollection();
            // The pairs are copied into a NameValueCollection, which UploadValues sends as a
            // URL-encoded form body.
            foreach (KeyValuePair<string, string> kv in parameters)
            {
                form.Add(kv.Key, kv.Value);
            }
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(client.UploadValues(url, "POST", form)));
            }
        }

        /// <summary>
        /// 下载文件到目录，文件名取自 URL 的路径部分
        /// </summary>
        /// <returns>本地文件路径</returns>
        public static string HttpDownloader(string url, string dir)
        {
            // For example, a path ending in "/files/a%20b.pdf?x=1" yields "a b.pdf". The query is
            // ignored, and an existing file with that name in dir is replaced.
            string fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
            string localPath = Path.Combine(dir, fileName);
            using (var client = new WebClient())
            {
                client.DownloadFile(url, localPath);
            }
            return localPath;
        }
    }
}
