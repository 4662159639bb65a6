/*
 * Declares the Win32 registry functions from advapi32.dll and the constants needed to open keys
 * and read values under HKEY_LOCAL_MACHINE.
 */
using System;
using System.Runtime.InteropServices;

namespace SybeVan.ImageManager.Common
{
    internal class PInvoke
    {
        /// <summary>
        /// Predefined Win32 key handle; QueryValue and WOW64_64Key below are KEY_QUERY_VALUE and
        /// KEY_WOW64_64KEY, the latter selecting the 64-bit registry view from a 32-bit process.
        /// </summary>
        internal static IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)(0x80000002)));
        internal static readonly int QueryValue = 1;
        internal static readonly int WOW64_64Key = 0x100;

        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        internal static extern int RegOpenKeyExW( 
        IntPtr hKey,    
        string subKey, 
        uint options,     
        int sam,          
        out IntPtr phkResult);   

        [DllImport("advapi32.dll")]
        internal static extern Int32 RegCloseKey (
            IntPtr    hKey);

        [DllImport("advapi32.dll", CharSet=CharSet.Unicode)]
        internal static extern Int32 RegQueryValueEx(
            IntPtr    hKey,       
            string    lpValueName,
            Int32     lpReserved, 
            ref UInt32  lpType,     
            IntPtr    lpData,     
            ref UInt32  lpcbData);
    }
}
