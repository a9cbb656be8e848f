/*
 * Exercises HttpUtil against an HttpListener on a free loopback port. Each test first starts
 * Respond, which waits for one request, answers with a fixed status and body, and reports the
 * method, raw URL and body it received. The blocking HttpUtil call then runs on a pool thread. The
 * test checks both the parsed result and the captured request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using LorroNo.Print;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>HTTP 请求与文件下载，对 127.0.0.1 上的本地服务</summary>
    public class HttpUtilTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;

        public HttpUtilTests()
        {
            // Port 0 lets the system choose a free port. The port is read back, the probe is
            // released, and the same port is given to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>应答一个请求，返回收到的 方法、路径与查询、请求体</summary>
        private async Task<string[]> Respond(int status, string body)
        {
            HttpListenerContext context = await _listener.GetContextAsync();
            string requestBody;
            // A GET carries no body, so requestBody is empty, as the first test expects.
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                requestBody = reader.ReadToEnd();
            }
            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(data, 0, data.Length);
            // Closing the response sends it, so the client's read can finish.
            context.Response.Close();
            return new[] { context.Request.HttpMethod, context.Request.RawUrl, requestBody };
        }

        [Fact]
        public async Task GetParsesTheJsonResponse()
        {
            // The listener task is started before the request and awaited last, so the captured
            // request is compared after the client has its answer.
            Task<string[]> request = Respond(200, "{\"code\":0,\"msg\":\"成功\",\"data\":1.5}");

            // Task.Run keeps the blocking call off the test's thread while the listener answers.
            ApiResponse<float> response = await Task.Run(() => HttpUtil.HttpGet<ApiResponse<float>>(_baseUrl + "site/CloudPrint/GetPaperPrice?i=2&paperName=A4"));

            Assert.Equal(0, response.code);
            Assert.Equal("成功", response.msg);
            // 1.5 is exact in float, so the converted value compares equal to 1.5.
            Assert.Equal(1.5, Convert.ToDouble(response.data));
            // RawUrl keeps the path and query string exactly as sent.
            Assert.Equal(new[] { "GET", "/site/CloudPrint/GetPaperPrice?i=2&paperName=A4", "" }, await request);
        }

        [Fact]
        public async Task PostSendsUtf8FormFields()
        {
            Task<string[]> request = Respond(200, "{\"code\":-1,\"msg\":\"错误\"}");
            // The form body must encode '+' in the address (as %2B). An unencoded plus would be
            // parsed back as a space and fail the check.
            var form = new Dictionary<string, string> { { "subject", "纸张余量不足提醒" }, { "to", "a+b@example.com" } };

            ApiResponse<bool> response = await Task.Run(() => HttpUtil.HttpPost<ApiResponse<bool>>(_baseUrl + "site/CloudPrint/SendNotify", form));

            Assert.Equal(-1, response.code);
            string[] received = await request;
            Assert.Equal("POST", received[0]);
            // The fields are decoded as UTF-8, so the Chinese subject matches only if HttpUtil
            // encoded it in UTF-8.
            var fields = HttpUtility.ParseQueryString(received[2], Encoding.UTF8);
            Assert.Equal("纸张余量不足提醒", fields["subject"]);
            Assert.Equal("a+b@example.com", fields["to"]);
        }

        [Fact]
        public async Task DownloaderNamesTheFileFromTheUrlPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Task<string[]> request = Respond(200, "%PDF-1.4 test");

                // The expected path shows the file takes its name from the percent-decoded last
                // path segment, and the query string is dropped.
                string path = await Task.Run(() => HttpUtil.HttpDownloader(_baseUrl + "files/%E6%8A%A5%E5%91%8A.pdf?sign=abc", dir));

                Assert.Equal(Path.Combine(dir, "报告.pdf"), path);
                Assert.Equal("%PDF-1.4 test", File.ReadAllText(path));
                await request;

                // 存储键中编码了的 "/" 不是本地目录：文件仍直接放在目标目录下
                request = Respond(200, "%PDF-1.4 keyed");
                // The name comes from the part after the last encoded slash. This second download
                // overwrites the first file of the same name, which is why the content check sees
                // the new body.
                path = await Task.Run(() => HttpUtil.HttpDownloader(_baseUrl + "files/orders%2F2026%2F%E6%8A%A5%E5%91%8A.pdf", dir));

                Assert.Equal(Path.Combine(dir, "报告.pdf"), path);
                Assert.Equal("%PDF-1.4 keyed", File.ReadAllText(path));
                await request;
            }
            finally
            {
                // The recursive delete removes the downloads even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task DownloadOfAMissingFileThrows()
        {
            Task<string[]> request = Respond(404, "not found");

            // The 404 answer is expected to come out of HttpDownloader as a WebException.
            await Assert.ThrowsAsync<WebException>(() => Task.Run(() => HttpUtil.HttpDownloader(_baseUrl + "files/missing.jpg", Path.GetTempPath())));
            // Awaiting the listener confirms that the request reached the server.
            await request;
        }
    }
}
