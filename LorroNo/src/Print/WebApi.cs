/*
 * Wraps the cloud-print server's HTTP endpoints as static calls and defines the payload and result
 * types they exchange. SetPlatformInfo fills the shared static fields url, i, ClientID and APPID,
 * and the calls that use them must run after it. While url is empty, the calls built on it return
 * null, false, 0 or an empty string without sending anything. GetAppLogoAndName, UpdatePCPrintNum
 * and LoginByEmail go to PlatformConfig.UserApiUrl instead and ignore url. Replies come back as
 * ApiResponse, where code 0 is treated as success and data is re-read into a concrete type through
 * ConvertObjectByJson.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace LorroNo.Print
{
    public class WebApi
    {
        private static readonly ILog logger = App.GetLogger(typeof(WebApi));

        /// <summary>
        /// Sent as clientID by the calls that identify this client; it stays 0 until
        /// SetPlatformInfo runs.
        /// </summary>
        public static int ClientID = 0;

        /// <summary>
        /// Sent as the i parameter by every url-based call except UploadPdfFile, and also by
        /// UpdatePCPrintNum.
        /// </summary>
        public static int i = 0;

        /// <summary>
        /// Base address with no trailing slash; endpoint paths beginning with / are appended
        /// directly to it.
        /// </summary>
        public static string url = "";

        /// <summary>
        /// Read only by UpdatePCPrintNum.
        /// </summary>
        public static string APPID = "";
        /// <summary>
        /// The parameter i hides the static field of the same name, hence WebApi.i. A null url
        /// keeps the previous value. Otherwise whitespace and then any slashes at either end are
        /// removed, so " host/api/ " becomes "host/api".
        /// </summary>
        public static void SetPlatformInfo(string appid, int clientID, int i, string url)
        {
            ClientID = clientID;
            APPID = appid;
            WebApi.i = i;
            if (url != null)
            {
                WebApi.url = url.Trim().Trim('/');
            }
        }

        /// <summary>
        /// Posts the file list as a JSON string in the List form field, together with i and
        /// clientID, and returns the server's QR code result. It returns null when url is empty,
        /// when code is nonzero (logged with msg), or on any exception. That includes a null
        /// response, which throws at response.code and lands in the catch.
        /// </summary>
        public static PrintPayQrCodeResult GetPrintPayQrCode(List<PrintPayQrCodeParams> payQrCodeParams)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return null;
                }

                IDictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("i", i.ToString());
                parameters.Add("clientID", ClientID.ToString());
                
                parameters.Add("List", JsonConvert.SerializeObject(payQrCodeParams));

                var response = HttpUtil.HttpPost<ApiResponse<PrintPayQrCodeResult>>(
                    url + "/site/CloudPrint/GetPrintPayQrCode", parameters);

                if (response.code == 0)
                {
                    // data arrives as an untyped object, so it is serialized again and read as
                    // PrintPayQrCodeResult.
                    return WebApi.ConvertObjectByJson<PrintPayQrCodeResult>(response.data);
                }
                else
                {
                    logger.Error($"GetPrintPayQrCode failed - response code: {response.code}, msg: {response.msg}");
                    return null;
                }
            }
            catch
            {
                logger.Error("GetPrintPayQrCode exception occurred");
                return null;
            }
        }

        /// <summary>
        /// Fetches this client's shop record, with i and clientID in the query string. A null
        /// response, a nonzero code and any exception are each logged and give null. A record with
        /// an empty qrcode is still returned, only with a warning, so callers must check qrcode
        /// themselves.
        /// </summary>
        public static ShopInfo GetShopInfo()
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return null;
                }

                var response = HttpUtil.HttpGet<ApiResponse<ShopInfo>>(
                    url + "/site/mch/GetShopInfoByClientId?i=" + i.ToString() + "&clientID=" + ClientID.ToString());

                if (response == null)
                {
                    logger.Error($"GetShopInfo failed - response is null, clientID: {ClientID}, url: {url}");
                    return null;
                }

                if (response.code == 0)
                {
                    var shopInfo = WebApi.ConvertObjectByJson<ShopInfo>(response.data);
                    if (shopInfo == null)
                    {
                        logger.Error($"GetShopInfo failed - shopInfo is null after conversion, clientID: {ClientID}");
                    }
                    else if (string.IsNullOrWhiteSpace(shopInfo.qrcode))
                    {
                        logger.Warn($"GetShopInfo succeeded but qrcode is empty, shopId: {shopInfo.id}, clientID: {ClientID}");
                    }
                    return shopInfo;
                }
                else
                {
                    logger.Error($"GetShopInfo failed - response code: {response.code}, msg: {response.msg}, clientID: {ClientID}, url: {url}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"GetShopInfo exception occurred, clientID: {ClientID}, url: {url}", ex);
                return null;
            }
        }

        /// <summary>
        /// Empty url, nonzero code and any exception, including a null response, all give false
        /// without logging.
        /// </summary>
        public static bool PrintPayStatus(string orderId)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }
                // Only the response code is checked; the bool carried in data is not read, so true
                // means the server answered with code 0.
                var response = HttpUtil.HttpGet<ApiResponse<bool>>(
                    url + "/site/CloudPrint/GetPCPrintPayStatus?i=" + i.ToString() + "&order_id=" + orderId
                );
                if (response.code == 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts a message as subject, text and to form fields, plus i and clientID. Every failure,
        /// exceptions included, becomes false without logging.
        /// </summary>
        public static bool SendNotify(string to, string title, string body)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }
                IDictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("i", i.ToString());
                parameters.Add("clientID", ClientID.ToString());
                parameters.Add("subject", title);
                parameters.Add("text", body);
                parameters.Add("to", to);


                // The nested ApiResponse type has no effect on the result because only code is
                // read.
                var response = HttpUtil.HttpPost<ApiResponse<ApiResponse<bool>>>(
                    url + "/site/CloudPrint/SendNotify", parameters
                );
                if (response.code == 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// This shortcut discards the server code and message, so a returned 0 cannot be told apart
        /// from a failed lookup.
        /// </summary>
        public static float GetPaperPrice(int pageCount, int copies, string paperName, bool is_color, bool is_double,int print_type)
        {
            int apiCode;
            string apiMsg;
            return GetPaperPrice(pageCount, copies, paperName, is_color, is_double, print_type, out apiCode, out apiMsg);
        }

        /// <summary>
        /// Sends every job option in the query string, with booleans as 1 or 0 and print_type sent
        /// as yunprint_type. apiCode and apiMsg start as -1 and a generic error text, and only a
        /// reply overwrites them, so -1 means no reply was read. For example, a reply with code 0
        /// and data 2.5 returns 2.5f and apiCode 0. A reply with code 3 returns 0, apiCode 3 and
        /// the server's msg if it sent one.
        /// </summary>
        public static float GetPaperPrice(int pageCount, int copies, string paperName, bool is_color, bool is_double, int print_type, out int apiCode, out string apiMsg)
        {
            apiCode = -1;
            apiMsg = "价格计算失败，请稍后重试";

            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return 0f;
                }
                var paramStr = "?i=" + i.ToString();
                paramStr += "&clientID=" + ClientID.ToString();
                paramStr += "&pageCount=" + pageCount.ToString();
                paramStr += "&copies=" + copies.ToString();
                // UrlEncode turns spaces into + and escapes non-ASCII characters as UTF-8, so a
                // name such as "A4 纸" survives the query string.
                paramStr += "&paperName=" + HttpUtility.UrlEncode(paperName).ToString();
                paramStr += "&is_color=" + (is_color ? "1" : "0");
                paramStr += "&is_double=" + (is_double ? "1" : "0");
                paramStr += "&yunprint_type=" + print_type.ToString();

                var response = HttpUtil.HttpGet<ApiResponse<float>>(
                   url + "/site/CloudPrint/GetPaperPrice" + paramStr
               );

                if (response != null)
                {
                    apiCode = response.code;
                    if (response.msg != null)
                    {
                        apiMsg = response.msg;
                    }

                    if (response.code == 0)
                    {
                        // data is untyped, so it is parsed from its string form, which uses the
                        // current culture's number format.
                        return float.Parse(response.data.ToString());
                    }
                }

                // 价格查不到时，交给上层按业务要求处理
                return 0f;
            }
            catch (Exception ex)
            {
                // An exception leaves apiCode at -1 but replaces the text with the exception's own
                // message.
                apiMsg = ex.Message;
                return 0f;
            }
        }

        /// <summary>
        /// Posts paper definitions as JSON in the List field, with i and the shop_id argument
        /// rather than ClientID. Each stage is logged. It returns true only for code 0; empty url,
        /// a nonzero code or an exception give false.
        /// </summary>
        public static bool CreatePaper(int shop_id, List<CreatePaperParams> createPaperParams)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    logger.Error("CreatePaper failed: URL is null or empty");
                    return false;
                }

                logger.Info($"CreatePaper started - shop_id: {shop_id}, params count: {createPaperParams?.Count ?? 0}");

                IDictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("i", i.ToString());
                parameters.Add("shop_id", shop_id.ToString());

                parameters.Add("List", JsonConvert.SerializeObject(createPaperParams));


                logger.Debug($"CreatePaper request - URL: {url}/site/CloudPrint/CreatePaper");

                var response = HttpUtil.HttpPost<ApiResponse<bool>>(
                    url + "/site/CloudPrint/CreatePaper", parameters
                );

                // The null-conditional reads keep this log line from throwing. A null response
                // then throws at the code check below, and the catch logs it.
                logger.Debug($"CreatePaper response - code: {response?.code}, msg: {response?.msg}");

                if (response.code == 0)
                {
                    logger.Info("CreatePaper succeeded");
                    return true;
                }
                else
                {
                    logger.Error($"CreatePaper failed - response code: {response.code}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"CreatePaper exception: {ex.Message}", ex);
                return false;
            }
        }
        /// <summary>
        /// 上传PDF文件
        /// </summary>
        /// <param name="path">文件路径</param>
        public static string UploadPdfFile(string path)
        {
            // Uploads a local file with WebClient.UploadFile and returns the raw UTF-8 reply body
            // unparsed. It returns an empty string when url is empty or when anything throws.
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return "";
                }
                // The file name is the text after the last backslash, so C:\docs\a.pdf gives
                // a.pdf. A path with no backslash gives -1 here, and the whole path is used.
                var arr = path.LastIndexOf("\\");
                var filename = path.Substring(arr + 1);

                using (var client = new WebClient())
                {
                    // The current Windows logon credentials are offered if the server challenges
                    // for them.
                    client.Credentials = CredentialCache.DefaultCredentials;
                    client.Headers.Add("Content-Type", "application/form-data");
                    client.QueryString["file"] = filename;
                    string postUri = url + "/site/CloudPrint/UploadPdfFile";
                    byte[] bResult = client.UploadFile(new Uri(postUri), "POST", path);

                    string result = Encoding.UTF8.GetString(bResult);
                    return result;
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Looks up an app's name and logo at PlatformConfig.UserApiUrl, without url or
        /// SetPlatformInfo. Callers can see three outcomes. Code 0 gives an AppInfo. A nonzero code
        /// or most exceptions give null. A WebException or an unreadable reply is thrown back to
        /// the caller.
        /// </summary>
        public static AppInfo GetAppLogoAndName(string appid)
        {
            try
            {
                var paramStr = "?m=GetCloudPrintAppInfo&appid=" + appid;
                var response = HttpUtil.HttpGet<ApiResponse<AppInfo>>(
                    PlatformConfig.UserApiUrl + paramStr
                );
                if (response == null)
                {
                    // A null response becomes an InvalidOperationException naming the endpoint, so
                    // it is rethrown below rather than turned into null.
                    throw new InvalidOperationException("授权接口返回内容无法解析: " + PlatformConfig.UserApiUrl);
                }
                if (response.code == 0)
                {
                    return WebApi.ConvertObjectByJson<AppInfo>(response.data);
                }
                else
                {
                    return null;
                }
            }
            catch (System.Net.WebException ex)
            {
                throw ex;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reports a print's file count, copies and price, together with i, APPID and clientID. The
        /// reply is ignored and every exception is swallowed, so the caller never learns whether
        /// the report arrived.
        /// </summary>
        public static void UpdatePCPrintNum(int fileCount, int copies, float price)
        {
            try
            {
                var paramStr = "?m=UpdatePCPrintNum&i=" + i.ToString();
                paramStr += "&appid=" + APPID;
                paramStr += "&clientID=" + ClientID.ToString();
                paramStr += "&fileCount=" + fileCount.ToString();
                paramStr += "&copies=" + copies.ToString();
                paramStr += "&price=" + price.ToString();
                HttpUtil.HttpGet<ApiResponse<object>>(
                    PlatformConfig.UserApiUrl + paramStr
                );

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Posts email and password as form fields to the login method and returns the account for
        /// code 0. A nonzero code and any exception, a null response included, give null, so a
        /// rejected login and a network failure look the same to the caller.
        /// </summary>
        public static YunPrintAccountInfo LoginByEmail(string email, string password)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "email", email },
                    { "password", password }
                };
                var response = HttpUtil.HttpPost<ApiResponse<YunPrintAccountInfo>>(
                    PlatformConfig.UserApiUrl + "?m=login", parameters);
                if (response.code == 0)
                {
                    return WebApi.ConvertObjectByJson<YunPrintAccountInfo>(response.data);
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Drops the last slash-separated segment. "a/b/c.pdf" gives "a/b" and "a/" gives "a". A
        /// string with no slash gives an empty string because its only segment is removed. A null
        /// argument throws.
        /// </summary>
        public static string GetUrlPath(string url)
        {
            var arr = url.Split('/');
            List<string> mylist = arr.ToList<string>();
            mylist.RemoveAt(arr.Length - 1);
            return string.Join("/", mylist);
        }

        public static T ConvertObjectByJson<T>(object asObject) where T : new()
        {

            // Maps an untyped value such as ApiResponse.data onto T by writing it to JSON and
            // reading it back, so only members whose names match the JSON keys are filled. A null
            // input comes back as null for a class T.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(asObject));
        }

        /// <summary>
        /// 同步打印进度到服务器
        /// 字段均可按需上报
        /// </summary>
        /// <param name="orderId">订单号</param>
        /// <param name="opts">状态参数</param>
        /// <returns>是否成功</returns>
        public static bool SyncPrintStatus(string orderId, SyncPrintStatusOptions opts)
        {
            // Sends i, clientID and order_id plus only the options that are set; with opts null,
            // just those three fields go out. It returns false without a request when url or
            // orderId is empty. It returns true only when a reply arrives with code 0, and
            // exceptions are logged and give false.
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(orderId))
                {
                    return false;
                }

                var kv = new Dictionary<string, string>
                {
                    { "i", i.ToString() },
                    { "clientID", ClientID.ToString() },
                    { "order_id", orderId }
                };

                // Null is skipped, so an unreported step is left out rather than sent as false;
                // true is sent as 1 and false as 0.
                void addBool(string key, bool? v)
                {
                    if (v != null)
                    {
                        kv[key] = v.Value ? "1" : "0";
                    }
                }

                // Times use a 24-hour clock to the second, and the DateTime is written as given,
                // with no zone or offset conversion.
                void addTime(string key, System.DateTime? t)
                {
                    if (t != null)
                    {
                        kv[key] = t.Value.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                }

                if (opts != null)
                {
                    addBool("client_received", opts.client_received);
                    addTime("client_received_time", opts.client_received_time);

                    addBool("send_printer", opts.send_printer);
                    addTime("send_printer_time", opts.send_printer_time);
                    // Strings are sent only when they contain text other than whitespace.
                    if (!string.IsNullOrWhiteSpace(opts.send_printer_name))
                    {
                        kv["send_printer_name"] = opts.send_printer_name;
                    }

                    addBool("print_success", opts.print_success);
                    addTime("print_success_time", opts.print_success_time);

                    if (!string.IsNullOrWhiteSpace(opts.error_code))
                    {
                        kv["error_code"] = opts.error_code;
                    }
                    if (!string.IsNullOrWhiteSpace(opts.error_message))
                    {
                        kv["error_message"] = opts.error_message;
                    }
                }

                var resp = HttpUtil.HttpPost<ApiResponse<object>>(
                    url + "/site/CloudPrint/SyncPrintStatus", kv);

                return resp != null && resp.code == 0;
            }
            catch (System.Exception ex)
            {
                logger.Error($"SyncPrintStatus exception: {ex.Message}", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Common reply envelope. Every caller here treats code 0 as success, and msg carries the
    /// server's text. data is typed object whatever T is, so callers convert it with
    /// ConvertObjectByJson.
    /// </summary>
    public class ApiResponse<T>
    {
        public string msg { get; set; }
        public int code { get; set; }
        public object data { get; set; }
    }

    /// <summary>
    /// Filled from ApiResponse.data by matching JSON key names to these property names.
    /// </summary>
    public class PrintPayQrCodeResult
    {
        public string qrcode { get; set; }
        public string order_id { get; set; }
        public float price { get; set; }
    }
    /// <summary>
    /// One file entry. The list is serialized to JSON with these property names as keys, so
    /// renaming a property changes the request.
    /// </summary>
    public class PrintPayQrCodeParams
    {
        public int FileId { get; set; }
        public int pageCount { get; set; }
        public int copies { get; set; }
        public bool is_color { get; set; }
        public bool is_double { get; set; }
        public string fileName { get; set; }
        public string paperName { get; set; }
        public int yunprint_type { get; set; }

    }

    public class CreatePaperParams
    {
        /// <summary>
        /// Serialized the same way into CreatePaper's List field, so these property names are the
        /// JSON keys.
        /// </summary>
        public string paperName { get; set; }
        public int printType { get; set; }
        public bool is_color { get; set; }
        public bool is_double { get; set; }
    }

    /// <summary>
    /// 应用信息类
    /// </summary>
    public class AppInfo
    {
        public string appname { get; set; }
        public string applogo { get; set; }
    }

    /// <summary>
    /// 同步打印进度参数（按需上报流程节点）
    /// </summary>
    public class SyncPrintStatusOptions
    {
        /// <summary>
        /// A null property here is not sent at all by SyncPrintStatus, which lets one call report
        /// only the steps it knows.
        /// </summary>
        public bool? client_received { get; set; }
        public System.DateTime? client_received_time { get; set; }

        public bool? send_printer { get; set; }
        public System.DateTime? send_printer_time { get; set; }
        public string send_printer_name { get; set; }

        public bool? print_success { get; set; }
        public System.DateTime? print_success_time { get; set; }

        public string error_code { get; set; }
        public string error_message { get; set; }
    }

    /// <summary>
    /// 云印账户信息类
    /// </summary>
    public class YunPrintAccountInfo
    {
        /// <summary>
        /// Filled from the login reply by JSON key name. Keys the server does not send keep their
        /// defaults, so an absent date stays at DateTime.MinValue.
        /// </summary>
        public int id { get; set; }
        public string email { get; set; }
        public string apikey { get; set; }
        public float num { get; set; }
        public int freeNum { get; set; }
        public string type { get; set; }
        public string account { get; set; }
        public int canRegMch { get; set; }
        public bool yunprint { get; set; }
        public string license { get; set; }
        public int monthlyPrintNum { get; set; }
        public string code { get; set; }
        public string appid { get; set; }
        public string shop_name { get; set; }
        public string yunprint_client_id { get; set; }
        public string yunprint_client_code { get; set; }    
        public bool is_yunprint_main_account { get; set; }
        
        public int yunprint_account_pay_status { get; set; }
        
        public System.DateTime yunprint_createTime { get; set; }
        public int yunprint_fee { get; set; }
        public System.DateTime expireTime { get; set; }
    }

    public class ShopInfo
    {
        /// <summary>
        /// Filled from GetShopInfo's reply. Balance and price fields are declared as strings, so
        /// callers must parse them to get numbers.
        /// </summary>
        public int id { get; set; }
        public string mch_username { get; set; }
        public string shop_name { get; set; }
        public int uniacid { get; set; }
        public string province { get; set; }
        public string city { get; set; }
        public string area { get; set; }
        public string address { get; set; }
        public string business_district { get; set; }
        public string mobile { get; set; }
        public string qrcode { get; set; }
        public string client { get; set; }
        public string apikey { get; set; }
        public string email { get; set; }
        public string shop_type { get; set; }
        public string balance { get; set; }
        public string createtime { get; set; }
        public string poundage { get; set; }
        public string openid { get; set; }
        public string shop_lngandlat { get; set; }
        public string idphoto_price { get; set; }
        public string scan_price { get; set; }
        public string change_clothes_price { get; set; }
        public string personal_portrait_price { get; set; }
        public string code { get; set; }
    }

}
