using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Блокировки файла журнала ошибок (Errors.xml), которые берёт Logger
    /// </summary>
    internal static class SharedLogWriter
    {
        /// <summary>
        /// NativeOverlapped для вызовов LockFileEx и UnlockFileEx
        /// </summary>
        public static NativeOverlapped overlapped;

        /// <summary>
        /// Блокировка файла
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool LockFileEx(SafeFileHandle hFile, uint dwFlags, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, [In] ref NativeOverlapped lpOverlapped);

        /// <summary>
        /// Разблокировка файла
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool UnlockFileEx(SafeFileHandle hFile, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, [In] ref NativeOverlapped lpOverlapped);
    }
}
