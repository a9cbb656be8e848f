/*
 * Stores and reads the application's settings as key/value pairs in an INI file in the user's
 * personal folder, through the Windows profile-string API. Every read and write goes to the
 * section held in the static `section` field, and that field is shared by all callers. `Read` and
 * `Write` create the folder and file first if needed. They log Win32 failures, and logging errors
 * are swallowed. The printer-configuration path loads the whole current section into a dictionary
 * in one call. It groups keys by their prefix before "/PrinterName" and builds one
 * `INIPrinterSetting` per group through a `PrinterConfigModel`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LorroNo.Print;

namespace LorroNo
{
    /// <summary>
    /// 本地配置，替换微软的appConfig的ini实现
    /// </summary>
    public class AppSettingHelper
    {
        /// <summary>
        /// Section used by every read, write and section dump. It starts as "config" and is changed
        /// only by `SetSection`, which has no way to set it back to plain "config".
        /// </summary>
        static string section = "config";
        /// <summary>
        /// Folder that holds the INI file: a "LorroNo" subfolder of the user's personal (Documents)
        /// folder.
        /// </summary>
        static readonly string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "LorroNo");
        static readonly string filePath = Path.Combine(path, "sys.ini");

        /// <summary>
        /// Unicode entry point. It returns the number of characters copied, not counting the
        /// terminating null; when the key is missing, `lpDefault` is copied instead.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Returns zero on failure, and `SetLastError` keeps the Win32 error code for
        /// `Marshal.GetLastWin32Error`. A null `lpString` removes the key.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Fills the buffer with section names, each ending in a null, with one extra null at the
        /// end of the list.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileSectionNames")]
        private static extern uint GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, uint nSize, string lpFileName);

        /// <summary>
        /// Fills the buffer with "key=value" entries of one section, each ending in a null. When
        /// the buffer is too small, the result is the buffer size minus two.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileSection(string lpAppName, IntPtr lpReturnedString, uint nSize, string lpFileName);

        /// <summary>
        /// Any exception from `Read` is mapped to an empty string, so callers cannot tell a missing
        /// key from a failed read.
        /// </summary>
        public static string GetSettingString(string settingName)
        {
            try
            {
                return Read(settingName, "");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The catch only rethrows, so exceptions from `Write` still reach the caller. A failed API
        /// call returns zero and throws nothing.
        /// </summary>
        public static void UpdateSettingString(string settingName, string valueName)
        {
            try
            {
                Write(settingName, valueName);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A null or empty name leaves the current section unchanged. Otherwise later calls use
        /// "config:" plus the name; for example, "A" gives the section "config:A".
        /// </summary>
        public static void SetSection(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                section = "config:" + name;
            }
        }

        /// <summary>
        /// Creates the folder and an empty INI file, so that the first write has a file to add to.
        /// </summary>
        private static void EnsureIniFile()
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            if (!File.Exists(filePath))
            {
                // The using block closes the handle returned by `File.Create` at once, so the
                // profile API can open the file afterwards.
                using (File.Create(filePath))
                {
                }
            }
        }

        /// <summary>
        /// Returns `def` when the key is missing. Values are read into a 1024-character buffer, so
        /// a longer value comes back truncated.
        /// </summary>
        public static string Read(string key, string def)
        {
            EnsureIniFile();
            StringBuilder RetVal = new StringBuilder(1024);
            int result = GetPrivateProfileString(section, key, def, RetVal, 1024, filePath);
            // A zero result also occurs for an existing key with an empty value, so a warning is
            // logged only when the file itself is gone.
            if (result == 0)
            {
                if (!File.Exists(filePath))
                {
                    try
                    {
                        int err = Marshal.GetLastWin32Error();
                        App.GetLogger(typeof(AppSettingHelper))
                           .Warn($"读取 INI 失败（文件不存在）: section={section}, key={key}, file={filePath}, Win32Error={err}");
                    }
                    catch { /* 忽略日志错误 */ }
                }
            }
            return RetVal.ToString();
        }

        /// <summary>
        /// Returns the raw API result: nonzero on success, zero on failure, which is logged with
        /// the Win32 error.
        /// </summary>
        public static int Write(string key, string value)
        {
            EnsureIniFile();
            int result = WritePrivateProfileString(section, key, value, filePath);
            if (result == 0)
            {
                try
                {
                    int err = Marshal.GetLastWin32Error();
                    App.GetLogger(typeof(AppSettingHelper))
                       .Error($"写入 INI 失败: section={section}, key={key}, file={filePath}, Win32Error={err}");
                }
                catch { /* 忽略日志错误 */ }
            }
            return result;
        }

        /// <summary>
        /// Writing a null value through `Write` asks the API to remove the key from the current
        /// section.
        /// </summary>
        public static int DeleteKey(string key)
        {
            return Write(key, null);
        }

        /// <summary>
        /// Lists every section in the file, whatever `section` holds. Unlike `Read` and `Write`, it
        /// does not create the file first.
        /// </summary>
        public static List<string> GetAllSectionNames()
        {
            List<string> list = new List<string>();
            // The buffer holds 0x7fff characters of two bytes each; the allocation size is in
            // bytes.
            IntPtr pointer = Marshal.AllocCoTaskMem(0x7fff * sizeof(char));
            try
            {
                uint length = GetPrivateProfileSectionNames(pointer, 0x7fff, filePath);
                if (length > 0)
                {
                    // Dropping the last counted character removes the final name terminator. For
                    // "a\0b\0", the count is 4, and 3 characters give "a\0b", which splits into
                    // "a" and "b".
                    string str = Marshal.PtrToStringUni(pointer, (int)length - 1);
                    string[] separator = { "\0", "\x0001" };
                    string[] collection = str.Split(separator, StringSplitOptions.None);
                    list.AddRange(collection);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pointer);
            }
            return list;
        }

        /// <summary>
        /// Reads every "key=value" entry of the current section into a dictionary. It grows the
        /// buffer until the whole section fits.
        /// </summary>
        public static Dictionary<string, string> GetSectionKeyValuePairs()
        {
            Dictionary<string, string> list = new Dictionary<string, string>();

            // 使用动态缓冲区大小
            uint bufferSize = 32767;
            IntPtr pointer = Marshal.AllocCoTaskMem((int)bufferSize * sizeof(char));
            try
            {
                uint returnedSize;
                // A result of exactly size minus two means the data was cut off. The buffer is
                // then doubled and the read repeated, for example from 32767 to 65534 characters.
                while ((returnedSize = GetPrivateProfileSection(section, pointer, bufferSize, filePath)) == (bufferSize - 2))
                {
                    // 缓冲区不够大，增加缓冲区大小并重试
                    bufferSize *= 2;
                    Marshal.FreeCoTaskMem(pointer);
                    pointer = Marshal.AllocCoTaskMem((int)bufferSize * sizeof(char));
                }

                if (returnedSize > 0)
                {
                    // Leaves out the terminator of the last entry, so the split below does not
                    // yield a trailing empty piece.
                    string text = Marshal.PtrToStringUni(pointer, (int)returnedSize - 1);
                    // `new char[1]` holds one '\0', so this splits on the entry terminators, and
                    // empty entries are dropped.
                    var keyValues = text.Split(new char[1], StringSplitOptions.RemoveEmptyEntries);
                    foreach (string kv in keyValues)
                    {
                        // Splits at the first '=' only, so "k=a=b" gives the key "k" and the value
                        // "a=b". An entry with no '=' is skipped.
                        string[] strArray = kv.Split(new char[] { '=' }, 2);
                        if (strArray.Length == 2)
                        {
                            // The indexer overwrites, so for a key that appears more than once the
                            // last entry wins.
                            list[strArray[0]] = strArray[1];
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pointer);
            }
            return list;
        }

        /// <summary>
        /// 获取所有INI打印机配置
        /// </summary>
        public static List<INIPrinterSetting> GetAllINIPrinterSettings()
        {
            // Any exception ends the scan, and the settings added so far are still returned.
            List<INIPrinterSetting> printerConfigs = new List<INIPrinterSetting>();
            try
            {
                Dictionary<string, string> keyValues = GetSectionKeyValuePairs();

                //将section下所有的key设置到printerSetting中
                HashSet<string> sectionList = new HashSet<string>();
                // A printer setting is recognised by a key of the form "<name>/PrinterName". For
                // "P1/PrinterName", "P1" becomes the setting name, and the HashSet merges any
                // repeats.
                foreach (KeyValuePair<string, string> kv in keyValues)
                {
                    if (kv.Key.Contains("/PrinterName"))
                    {
                        string settingHeader = kv.Key.Replace("/PrinterName", "");
                        sectionList.Add(settingHeader);
                    }
                }

                foreach (string settingName in sectionList)
                {
                    INIPrinterSetting setting = new INIPrinterSetting(settingName);

                    // A group whose PrinterName value is empty is skipped, so it yields no
                    // setting.
                    if (!string.IsNullOrEmpty(GetConfigValue(keyValues, settingName + "/PrinterName")))
                    {
                        SetINIPrinterSettingProperties(setting, settingName, keyValues);
                        printerConfigs.Add(setting);
                    }
                }
            }
            catch (Exception)
            {
            }
            return printerConfigs;
        }

        /// <summary>
        /// 获取配置字典中的值
        /// </summary>
        private static string GetConfigValue(Dictionary<string, string> keyValuePairs, string key)
        {
            string value;
            return keyValuePairs.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// Reads each property from the "&lt;settingName&gt;/&lt;field&gt;" key and parses it, then
        /// sends the model through `INIPrinterSetting.FromDatabaseModel`. The converted values are
        /// copied into the setting the caller already created.
        /// </summary>
        private static void SetINIPrinterSettingProperties(INIPrinterSetting setting, string settingName, Dictionary<string, string> keyValuePairs)
        {
            // Missing keys become empty strings, which parse to 0 or false. The "IsShare" key
            // feeds `Enable`, and "PaperType" feeds `PrintType`.
            var model = new Model.PrinterConfigModel
            {
                PrinterSettingName = settingName,
                PrinterSettingDisplayName = GetConfigValue(keyValuePairs, settingName + "/PrinterSettingDisplayName"),
                PrinterName = GetConfigValue(keyValuePairs, settingName + "/PrinterName"),
                Enable = ParseBool(GetConfigValue(keyValuePairs, settingName + "/IsShare")) ? 1 : 0,
                PrintType = ParseInt(GetConfigValue(keyValuePairs, settingName + "/PaperType")),
                PaperPosition = ParseInt(GetConfigValue(keyValuePairs, settingName + "/PaperPosition")),
                SupportsColor = ParseInt(GetConfigValue(keyValuePairs, settingName + "/SupportsColor")),
                PaperSize = GetConfigValue(keyValuePairs, settingName + "/PaperSize"),
                CanDuplex = ParseBool(GetConfigValue(keyValuePairs, settingName + "/CanDuplex")) ? 1 : 0,
                ResolutionX = ParseInt(GetConfigValue(keyValuePairs, settingName + "/ResolutionX")),
                ResolutionY = ParseInt(GetConfigValue(keyValuePairs, settingName + "/ResolutionY")),
                ResolutionKind = ParseInt(GetConfigValue(keyValuePairs, settingName + "/ResolutionKind")),
                PaperSource = GetConfigValue(keyValuePairs, settingName + "/PaperSource"),
                DevModeFileName = GetConfigValue(keyValuePairs, settingName + "/DevModeFileName")
            };
            var converted = INIPrinterSetting.FromDatabaseModel(model);
            CopyINIPrinterSettingProperties(converted, setting);
        }

        /// <summary>
        /// Copies every field except `PrinterSettingName`, so the target keeps the name given to
        /// its constructor.
        /// </summary>
        private static void CopyINIPrinterSettingProperties(INIPrinterSetting source, INIPrinterSetting target)
        {
            target.PrinterSettingDisplayName = source.PrinterSettingDisplayName;
            target.PrinterName = source.PrinterName;
            target.Enable = source.Enable;
            target.PrintType = source.PrintType;
            target.PaperPosition = source.PaperPosition;
            target.SupportsColor = source.SupportsColor;
            target.PaperSize = source.PaperSize;
            target.CanDuplex = source.CanDuplex;
            target.ResolutionX = source.ResolutionX;
            target.ResolutionY = source.ResolutionY;
            target.ResolutionKind = source.ResolutionKind;
            target.PaperSource = source.PaperSource;
            target.DevModeFileName = source.DevModeFileName;
        }

        /// <summary>
        /// Accepts "true" or "false" in any letter case. Any other text, such as "1" or an empty
        /// string, gives false.
        /// </summary>
        private static bool ParseBool(string value)
        {
            bool result;
            return bool.TryParse(value, out result) ? result : false;
        }

        /// <summary>
        /// Text that is empty, not a number or outside the int range gives 0.
        /// </summary>
        private static int ParseInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }
    }
}
