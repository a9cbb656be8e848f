/*
 * Reports whether the current Windows identity holds the Administrators role, which under UAC is
 * true only for an elevated process.
 */
using System.Security.Principal;

namespace LorroNo
{
    public static class UACHelper
    {
        /// <summary>当前进程是否以管理员权限（UAC 提权后）运行</summary>
        public static bool IsProcessElevated
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
