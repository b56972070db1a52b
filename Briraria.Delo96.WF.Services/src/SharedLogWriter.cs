/*
 * Wraps the Windows byte-range lock and unlock calls for the error log. When kernel32 or its entry
 * point cannot be found, as under Mono on Unix, both methods fall back to flock from libc on the
 * same handle. The public overlapped field can be handed by reference to both methods.
 */
using System;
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
        /// The native entry point gets a private alias, so the public wrapper can keep the Win32
        /// name.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LockFileEx")]
        private static extern bool Win32LockFileEx(SafeFileHandle hFile, uint dwFlags, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, [In] ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "UnlockFileEx")]
        private static extern bool Win32UnlockFileEx(SafeFileHandle hFile, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, [In] ref NativeOverlapped lpOverlapped);

        /// <summary>
        /// Блокировка всего файла в Unix (под Mono описатель файла - его дескриптор)
        /// </summary>
        [DllImport("libc")]
        private static extern int flock(int fd, int operation);

        /// <summary>
        /// Блокировка файла (без kernel32 - flock, эксклюзивная, с ожиданием)
        /// </summary>
        public static bool LockFileEx(SafeFileHandle hFile, uint dwFlags, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, ref NativeOverlapped lpOverlapped)
        {
            // Only a missing library or entry point leads to the fallback. A Win32 call that runs
            // and returns false is passed straight back, and flock is not tried.
            try { return Win32LockFileEx(hFile, dwFlags, dwReserved, nNumberOfBytesToLockLow, nNumberOfBytesToLockHigh, ref lpOverlapped); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            // The handle value is used as the file descriptor, and flock locks the whole file. The
            // flags, byte counts and overlapped are ignored here, and a zero return means success.
            return flock(hFile.DangerousGetHandle().ToInt32(), 2) == 0;
        }

        /// <summary>
        /// Разблокировка файла
        /// </summary>
        public static bool UnlockFileEx(SafeFileHandle hFile, uint dwReserved,
            uint nNumberOfBytesToLockLow, uint nNumberOfBytesToLockHigh, ref NativeOverlapped lpOverlapped)
        {
            try { return Win32UnlockFileEx(hFile, dwReserved, nNumberOfBytesToLockLow, nNumberOfBytesToLockHigh, ref lpOverlapped); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            // This is the matching release for the flock taken in LockFileEx.
            return flock(hFile.DangerousGetHandle().ToInt32(), 8) == 0;
        }
    }
}
