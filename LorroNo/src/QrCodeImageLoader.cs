/*
 * Downloads an image from a URL, decodes it into a frozen WPF bitmap and keeps it in a
 * process-wide dictionary keyed by the exact URL string. Later calls for that URL return the same
 * object without a download, until ResetCache empties the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorroNo
{
    /// <summary>
    /// 下载二维码图片，按地址缓存
    /// </summary>
    public static class QrCodeImageLoader
    {
        private static readonly ConcurrentDictionary<string, ImageSource> Cache = new ConcurrentDictionary<string, ImageSource>();

        /// <summary>下载并返回冻结的图片，失败时返回 null</summary>
        public static ImageSource Load(string url)
        {
            if (Cache.TryGetValue(url, out ImageSource cached))
            {
                return cached;
            }
            try
            {
                byte[] data;
                using (var client = new WebClient())
                {
                    data = client.DownloadData(url);
                }
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not
                // needed after that.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                // A frozen bitmap is read-only and can be used from threads other than the one
                // that loaded it, including the UI thread.
                image.Freeze();
                Cache[url] = image;
                return image;
            }
            catch (Exception ex)
            {
                App.Logger.Warn("二维码加载失败：" + ex.Message);
                // Failures are not cached, so the next call for the same URL downloads again.
                return null;
            }
        }

        /// <summary>清空缓存（重新注册后店铺二维码可能已变）</summary>
        public static void ResetCache()
        {
            Cache.Clear();
        }
    }
}
