/*
 * Supplies the platform endpoints from AppSetting, falling back to built-in defaults when values
 * are blank or invalid. The setters store raw values, and the getters normalise them on each read.
 * ResolveNettyAddress turns the configured host into an IPAddress through a chain of fallbacks,
 * ending in IPAddress.None.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LorroNo.Print
{
    /// <summary>
    /// 平台接入配置：把原本写死在源码里的 API 域名 / Netty 地址集中到此处，
    /// 允许管理员在“云平台API对接”窗口修改并持久化到 AppSetting。
    /// </summary>
    public static class PlatformConfig
    {
        public const string DefaultUserApiUrl = "https://www.cloudprint.example/app/user.php";
        public const string DefaultNettyHost = "print.cloudprint.example";
        public const int DefaultNettyPort = 8888;

        /// <summary>
        /// These are the AppSettingHelper keys under which the three overrides are stored.
        /// </summary>
        private const string UserApiUrlKey = "UserApiUrl";
        private const string NettyHostKey = "NettyHost";
        private const string NettyPortKey = "NettyPort";

        public static string UserApiUrl
        {
            get
            {
                var val = AppSettingHelper.GetSettingString(UserApiUrlKey);
                if (string.IsNullOrWhiteSpace(val))
                {
                    return DefaultUserApiUrl;
                }
                return val.Trim().TrimEnd('/');
            }
            set { AppSettingHelper.UpdateSettingString(UserApiUrlKey, value); }
        }

        public static string NettyHost
        {
            get
            {
                var val = AppSettingHelper.GetSettingString(NettyHostKey);
                if (string.IsNullOrWhiteSpace(val))
                {
                    return DefaultNettyHost;
                }
                return val.Trim();
            }
            set { AppSettingHelper.UpdateSettingString(NettyHostKey, value); }
        }

        public static int NettyPort
        {
            get
            {
                int p;
                // Only 1 to 65535 is accepted, so "0", "70000", "abc" or an empty value all yield
                // 8888.
                if (int.TryParse(AppSettingHelper.GetSettingString(NettyPortKey), out p) && p > 0 && p <= 65535)
                {
                    return p;
                }
                return DefaultNettyPort;
            }
            set { AppSettingHelper.UpdateSettingString(NettyPortKey, value.ToString()); }
        }

        /// <summary>
        /// 解析 Netty 服务端地址：优先直接 IP，其次尝试 DNS，失败回退默认域名。
        /// </summary>
        public static IPAddress ResolveNettyAddress()
        {
            var host = NettyHost;
            IPAddress ip;
            // A literal IP address is returned directly, with no DNS lookup.
            if (IPAddress.TryParse(host, out ip))
            {
                return ip;
            }
            try
            {
                var addresses = Dns.GetHostAddresses(host);
                if (addresses != null && addresses.Length > 0)
                {
                    // The first resolved address is taken, whether it is IPv4 or IPv6.
                    return addresses[0];
                }
            }
            catch (Exception ex)
            {
                // The logging call has its own guard, so a failing logger cannot stop the fallback
                // below.
                try { App.GetLogger(typeof(PlatformConfig)).Error("解析 Netty 服务端地址失败: " + host, ex); } catch { }
            }
            try
            {
                // This step still runs when the configured host was itself the default, which
                // resolves that name a second time.
                var fallback = Dns.GetHostAddresses(DefaultNettyHost);
                if (fallback.Length > 0)
                {
                    return fallback[0];
                }
            }
            catch (Exception ex)
            {
                try { App.GetLogger(typeof(PlatformConfig)).Error("解析默认 Netty 服务端地址失败: " + DefaultNettyHost, ex); } catch { }
            }
            // 都解析不了（如本机离线）：返回无效地址，连接失败后按原有逻辑重连
            return IPAddress.None;
        }
    }
}
