/*
 * View model that shows shop and account data held by the main window, a QR code image and a login
 * email. Most getters keep no state of their own and read the main window each time they are
 * called. NotifyChange first rebuilds the QR image from the current shop info, then raises a
 * change event for every property, so the view re-reads all bindings at once. The settings
 * properties are plain auto-properties that raise no event when set, so new values appear only
 * after NotifyChange.
 */
using FirstFloor.ModernUI.Presentation;
using LorroNo.Print;
using Microsoft.Win32;
using System;
using System.Windows;

namespace LorroNo.Pages
{
    public class ViewModel : NotifyPropertyChanged
    {
        const string OfficialSN = "OFFICIAL_SN_PLACEHOLDER";
        #region 字段
        public string AppId { get; set; }
        public Visibility AppIdDisplayStatus { get; set; }
        public Visibility AppIdEditStatus { get; set; }

        public void NotifyChange()
        {
            var info = App.GetMainWindow().ShopInfo;
            if (info != null)
            {
                // Runs only when shop info exists; otherwise the previous QR image stays.
                _qrCode.Refresh(info.qrcode);
            }

            // A null property name tells WPF that every property changed.
            OnPropertyChanged(null);
        }

        private readonly QrCodeImageSource _qrCode = new QrCodeImageSource();
        public QrCodeImageSource QrCode => _qrCode;

        public YunPrintAccountInfo YunPrintAccountInfo
        {
            get
            {
                return App.GetMainWindow().YunPrintAccountInfo;
            }
        }

        public ShopInfo ShopInfo
        {
            get
            {
                return App.GetMainWindow().ShopInfo;
            }
        }

        /// <summary>
        /// Returns the INI email when the registry SN matches OfficialSN; otherwise shop email,
        /// then mch_username, then the INI value. Example: no registry key gives null, the match
        /// fails, and shop info decides.
        /// </summary>
        public string LoginEmail
        {
            get
            {
                try
                {
                    // The key is opened read-only and disposed; any error reading it is ignored
                    // and the fallbacks are used.
                    using (var zenvinixKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Zenvinix\\Setting", false))
                    {
                        if (String.Equals(zenvinixKey?.GetValue("SN") as string, OfficialSN, StringComparison.Ordinal))
                        {
                            return INI.LoginEmail;
                        }
                    }
                }
                catch
                {
                    //ignore
                }
                var shopInfo = ShopInfo;
                if (shopInfo != null)
                {
                    if (!String.IsNullOrEmpty(shopInfo.email)) return shopInfo.email;
                    if (!String.IsNullOrEmpty(shopInfo.mch_username)) return shopInfo.mch_username;
                }
                return INI.LoginEmail;
            }
        }
        #endregion

        #region 打印先设置

        public bool AutoOpenFloatWindowEnable { get; set; }
        public bool PCSelfPrintingEnable { get; set; }
        public bool MobileScanEnable { get; set; }
        #endregion

        #region WPS设置
        public Visibility WPSIsInstallVisibility { get; set; }
        #endregion

    }
}
