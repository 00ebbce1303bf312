/*
 * Helpers for dealing with files that other processes hold open on Windows. They run work with a
 * timeout and retries, test and wait on file locks, delete files after widening directory rights,
 * and find or kill the processes that use a file. Processes can be found in two ways. One matches
 * a file name against the loaded modules of windowed processes. The other (OpenFiles) walks the
 * system handle table with native NtQuerySystemInformation and NtQueryObject calls: it copies each
 * handle of the target process into this one, reads the handle's type and object name, and turns
 * the device path into a drive-letter or UNC path through a process-wide device map built on first
 * use. TryDeleteFile chains IsFileLocked, Execute, the directory-rights helpers and File.Delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using DORDETEC.SjException;

namespace DORDETEC.Helper
{
    /// <summary>
    /// Static-only helper; _deviceMap is its one mutable static field and is shared by every
    /// caller.
    /// </summary>
    public class ProcessHelper
    {
        /// <summary>
        /// Declared with SetLastError, so after a false return the Win32 error can be read with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Bit flags for MoveFileEx that combine with |, e.g. ReplaceExisting | WriteThrough gives
        /// 0x9.
        /// </summary>
        [Flags]
        enum MoveFileFlags : int
        {
            MovefileReplaceExisting = 0x00000001,
            MovefileCopyAllowed = 0x00000002,
            MovefileDelayUntilReboot = 0x00000004,
            MovefileWriteThrough = 0x00000008,
            MovefileCreateHardlink = 0x00000010,
            MovefileFailIfNotTrackable = 0x00000020,
        }

        /// <summary>
        /// A finalized object only becomes collectable on the next pass, so the second Collect
        /// reclaims objects whose finalizers ran after the first one, and the second wait drains
        /// finalizers queued by that pass.
        /// </summary>
        public static void GcCollect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Throwing form of TryExecute. It rethrows the captured exception, which is
        /// TimeoutException on timeout or else the last failed attempt's error, and otherwise
        /// returns the value. With maxAttempts of 0 or less it returns default(T).
        /// </summary>
        public static T Execute<T>(Func<T> func, int timeoutMilliseconds, int maxAttempts)
        {
            T result;
            Exception e;

            TryExecute(func, timeoutMilliseconds, maxAttempts, out result, out e);

            if (e != null)
            {
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Runs func on a task and retries on any exception up to maxAttempts times, while the
        /// caller waits at most timeoutMilliseconds. Returns true with the value if the task
        /// finished in time, false with a TimeoutException if it did not, or false with the inner
        /// exception if it faulted. On timeout the task is not cancelled and keeps running, and
        /// result is default(T).
        /// </summary>
        public static bool TryExecute<T>(Func<T> func, int timeoutMilliseconds, int maxAttempts, out T result, out Exception e)
        {
            bool ret = false;

            // Captured by the lambda: the task writes it and the caller copies it into result
            // after the wait.
            T value = default(T);
            e = null;

            var task = Task.Factory.StartNew(() =>
            {
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    try
                    {
                        value = func.Invoke();
                        break;
                    }
                    catch 
                    {
                        // Retry unless this was the final attempt: with maxAttempts 3, failures on
                        // attempts 0 and 1 are swallowed, and a failure on attempt 2 faults the
                        // task.
                        if(attempt == maxAttempts-1)
                        {
                            throw;
                        }
                    }
                }
            });

            try
            {
                // Wait(timeout) returns false on timeout instead of throwing, but throws
                // AggregateException if the task faulted within the limit.
                task.Wait(timeoutMilliseconds);

                if (!task.IsCompleted)
                {
                    e = new TimeoutException();
                }
                else
                {
                    ret = true;
                }

            }
            catch (AggregateException ae)
            {
                // The task faults with the one exception rethrown by the final attempt, so
                // InnerException is that error.
                e = ae.InnerException;
            }

            result = value;
            return ret;
        }

        /// <summary>
        /// Tries an exclusive read open. Any IOException, including file-not-found, counts as
        /// locked, while other exceptions such as UnauthorizedAccessException reach the caller.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Blocks until the file can be opened for read and write. After each failed open it waits
        /// for a Changed event on this exact path, or a second at most, then tries again.
        /// </summary>
        public static void Lock(String path, Action<FileStream> action)
        {
            // One event serves every retry: each WaitOne consumes a signal, and a signal raised
            // while nobody waits stays pending for the next round.
            var resetEvent = new AutoResetEvent(false);

            while (true)
            {
                try
                {
                    // OpenOrCreate means a missing file is created rather than waited for;
                    // FileShare.Write lets other writers keep it open but refuses readers.
                    using (var stream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Write))
                    {
                        // An IOException thrown by action is caught below too, so both the open
                        // and the action are repeated.
                        action(stream);
                        break;
                    }
                }
                catch (IOException)
                {
                    // A new watcher on the containing directory for each failed attempt, disposed
                    // after the wait so handlers don't pile up.
                    var fileSystemWatcher = new FileSystemWatcher(Path.GetDirectoryName(path))
                    {
                        EnableRaisingEvents = true
                    };

                    fileSystemWatcher.Changed += (o, e) =>
                    {
                        // Both sides are made full paths so relative and absolute forms match; the
                        // string comparison is ordinal and case-sensitive.
                        if (Path.GetFullPath(e.FullPath) == Path.GetFullPath(path))
                        {
                            resetEvent.Set();
                        }
                    };

                    // Waiting at most one second per round means the loop retries even when no
                    // Changed event arrives.
                    resetEvent.WaitOne(1000);
                    fileSystemWatcher.Dispose();
                }
            }
        }

        public static void TryKillProcesses(IEnumerable<Process> processes)
        {
            // The sequence is materialized first, and each failed Kill (already exited, access
            // denied) is ignored, so the caller is not told which processes survived.
            processes.ToList().ForEach(x => { try { x.Kill(); } catch (Exception) { } });
        }

        /// <summary>
        /// Returns the first windowed process that has a loaded module whose name equals the
        /// file-name part of filePath. For example, C:\app\x.dll matches any module named x.dll
        /// wherever it was loaded from, and case must match. Processes whose modules can't be read
        /// are skipped, and the result is null when nothing matches.
        /// </summary>
        public static Process GetFileProcessName(string filePath)
        {
            Process[] processes = Process.GetProcesses();
            string fileName = Path.GetFileName(filePath);

            foreach (Process proc in processes)
            {
                // MainWindowHandle is zero for processes without a main window, so those are not
                // examined.
                if (proc.MainWindowHandle != new IntPtr(0))
                {
                    try
                    {
                        var processModules = proc.Modules.Cast<ProcessModule>();

                        if (!proc.HasExited && processModules.Any(pm => pm.ModuleName == fileName))
                        {
                            return proc;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same test as GetFileProcessName but returns every match, and a process appears once per
        /// matching module.
        /// </summary>
        public static IEnumerable<Process> GetFileProcessNamesByFilePath(string filePath)
        {
            Process[] processes = Process.GetProcesses();
            string fileName = Path.GetFileName(filePath);

            var modules =
                processes.Where(proc => proc.MainWindowHandle != new IntPtr(0))
                    .Select(proc =>
                    {
                        // Processes whose modules can't be read are skipped, as in GetFileProcessName.
                        try
                        {
                            return new { proc, pms = proc.HasExited ? new ProcessModule[0] : proc.Modules.Cast<ProcessModule>().ToArray() };
                        }
                        catch (Exception)
                        {
                            return new { proc, pms = new ProcessModule[0] };
                        }
                    })
                    .SelectMany(a => a.pms, (a, pm) => new { a, pm })
                    .Where(a => a.pm.ModuleName == fileName)
                    .Select(a => a.a.proc);

            // ToArray runs the query once, so the result is a snapshot and not re-evaluated on
            // later enumeration.
            return modules.ToArray();
        }

        /// <summary>
        /// Lazy: nothing is queried until the sequence is enumerated, and each enumeration reads
        /// the system handle table anew.
        /// </summary>
        public static IEnumerable<string> GetOpenFilesEnumerator(int processId)
        {
            return new OpenFiles(processId);
        }

        /// <summary>
        /// The position of each type name equals its SystemHandleType value, e.g. File at index 26
        /// maps to OB_TYPE_FILE; type names read by GetHandleTypeToken are matched against indices
        /// 1 to 26.
        /// </summary>
        private static readonly string[] HandleTypeTokens =
		{
			"", "",	"Directory", "SymbolicLink", "Token",
			"Process", "Thread", "Unknown7", "Event", "EventPair",		
			"Mutant", "Unknown11", "Semaphore", "Timer", "Profile",
			"WindowStation", "Desktop", "Section", "Key", "Port",
			"WaitablePort", "Unknown21","Unknown22","Unknown23","Unknown24",
			"IoCompletion", "File"

		};

        /// <summary>
        /// Enumerable of the file and directory paths one process has open, found by walking the
        /// whole system handle table.
        /// </summary>
        private sealed class OpenFiles : IEnumerable<string>
        {
            private readonly int _processId;

            internal OpenFiles(int processId)
            {
                _processId = processId;
            }

            public IEnumerator<string> GetEnumerator()
            {
                NtStatus ret;
                // The buffer starts at 64 KB and grows in 64 KB steps while the query reports it
                // too small.
                int length = 0x10000;

                do
                {
                    IntPtr ptr = IntPtr.Zero;

                    RuntimeHelpers.PrepareConstrainedRegions();
                    try
                    {
                        // Allocating inside the finally of an empty try keeps a thread abort from
                        // landing between AllocHGlobal and the assignment, so the outer finally
                        // sees the pointer it must free.
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try { }
                        finally
                        {
                            ptr = Marshal.AllocHGlobal(length);
                        }

                        int returnLength;

                        ret = NativeMethods.NtQuerySystemInformation(
                            SystemInformationClass.SystemHandleInformation,
                            ptr,
                            length,
                            out returnLength
                            );

                        if (ret == NtStatus.StatusInfoLengthMismatch)
                        {
                            // Round returnLength up to a multiple of 64 KB: 0x12345 gives (0x12345
                            // + 0xFFFF) & ~0xFFFF = 0x20000, and an exact multiple stays as it is.
                            // The finally frees the old buffer, and the do-while then retries with
                            // the new size.
                            length = (returnLength + 0xffff) & ~0xffff;
                        }
                        else if (ret == NtStatus.StatusSuccess)
                        {

                            // Buffer layout: a 4-byte handle count followed by back-to-back
                            // SYSTEM_HANDLE_ENTRY records of 16 bytes each (4+1+1+2+4+4).
                            var handleCount = Marshal.ReadInt32(ptr);
                            int offset = 4;
                            int size = Marshal.SizeOf(typeof(SYSTEM_HANDLE_ENTRY));

                            for (int i = 0; i < handleCount; i++)
                            {
                                var handleEntry = (SYSTEM_HANDLE_ENTRY)Marshal.PtrToStructure(
                                    (IntPtr)((int)ptr + offset),
                                    typeof(SYSTEM_HANDLE_ENTRY)
                                    );

                                offset += size;

                                // The table lists the handles of every process; only those of the
                                // requested process go on.
                                if (handleEntry.OwnerPid != _processId)
                                    continue;

                                var handle = (IntPtr)handleEntry.HandleValue;
                                SystemHandleType handleType;

                                // Entries whose type name can't be read, or isn't File, are
                                // dropped before the slower name query.
                                if (!GetHandleType(handle, handleEntry.OwnerPid, out handleType)
                                    || (handleType != SystemHandleType.OB_TYPE_FILE))
                                {
                                    continue;
                                }

                                string devicePath;
                                string dosPath;

                                // The name query is given up after 200 ms; the device path is then
                                // turned into a drive or UNC path through the device map.
                                if (GetFileNameFromHandle(handle, handleEntry.OwnerPid, out devicePath)
                                    && ConvertDevicePathToDosPath(devicePath, out dosPath))
                                {
                                    // Only paths that exist as a file or directory are yielded,
                                    // and a path appears once per handle the process holds to it.
                                    if (File.Exists(dosPath))
                                        yield return dosPath;
                                    else if (Directory.Exists(dosPath))
                                        yield return dosPath;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The yields sit inside this try, so the buffer stays allocated while the
                        // caller iterates. It is freed when enumeration ends or the enumerator is
                        // disposed, e.g. when Contains stops early.
                        Marshal.FreeHGlobal(ptr);
                    }
                } while (ret == NtStatus.StatusInfoLengthMismatch);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        #region

        /// <summary>
        /// Read straight from the native buffer; its field order and sizes set the 16-byte stride
        /// the enumerator steps by. HandleValue is the handle number inside the OwnerPid process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_HANDLE_ENTRY
        {
            public int OwnerPid;
            public byte ObjectType;
            public byte HandleFlags;
            public short HandleValue;
            public int ObjectPointer;
            public int AccessMask;
        };

        /// <summary>
        /// Hand-off between the waiting GetFileNameFromHandle and its pool thread: the handle goes
        /// in, FileName and RetValue come out, and the event signals that they are filled.
        /// </summary>
        private class FileNameFromHandleState : IDisposable
        {
            private ManualResetEvent _mr;
            private IntPtr _handle;
            private string _fileName;
            private bool _retValue;

            public IntPtr Handle { get { return _handle; } }
            public string FileName { get { return _fileName; } set { _fileName = value; } }
            public bool RetValue { get { return _retValue; } set { _retValue = value; } }

            public FileNameFromHandleState(IntPtr handle)
            {
                _mr = new ManualResetEvent(false);
                _handle = handle;
            }

            public bool WaitOne(int wait)
            {
                return _mr.WaitOne(wait, false);
            }

            /// <summary>
            /// If the waiter has already timed out, its using block has closed the event, and the
            /// empty catch keeps the pool thread's late Set from throwing.
            /// </summary>
            public void Set()
            {
                try
                {
                    _mr.Set();
                }
                catch
                { }
            }

            public void Dispose()
            {
                if (_mr != null)
                {
                    _mr.Close();
                }
            }
        }

        /// <summary>
        /// Numbered to match the positions in HandleTypeTokens; the enumerator only tests for
        /// OB_TYPE_FILE.
        /// </summary>
        private enum SystemHandleType
        {
            ObTypeUnknown = 0,
            ObTypeType = 1,
            ObTypeDirectory = 2,
            ObTypeSymbolicLink = 3,
            ObTypeToken = 4,
            ObTypeProcess = 5,
            ObTypeThread = 6,
            ObTypeUnknown7 = 7,
            ObTypeEvent = 8,
            OB_TYPE_EVENT_PAIR = 9,
            OB_TYPE_MUTANT = 10,
            OB_TYPE_UNKNOWN_11 = 11,
            OB_TYPE_SEMAPHORE = 12,
            OB_TYPE_TIMER = 13,
            OB_TYPE_PROFILE = 14,
            OB_TYPE_WINDOW_STATION = 15,
            OB_TYPE_DESKTOP = 16,
            OB_TYPE_SECTION = 17,
            OB_TYPE_KEY = 18,
            OB_TYPE_PORT = 19,
            OB_TYPE_WAITABLE_PORT = 20,
            OB_TYPE_UNKNOWN_21 = 21,
            OB_TYPE_UNKNOWN_22 = 22,
            OB_TYPE_UNKNOWN_23 = 23,
            OB_TYPE_UNKNOWN_24 = 24,
            OB_TYPE_IO_COMPLETION = 25,
            OB_TYPE_FILE = 26
        };

        /// <summary>
        /// BuildDeviceMap maps this prefix, minus its last backslash, to \, which turns network
        /// device paths into UNC paths.
        /// </summary>
        const string NetworkDevicePrefix = @"\Device\LanmanRedirector\";
        const int MaxPath = 260;
        /// <summary>
        /// Equals the length of HandleTypeTokens and bounds the search in GetHandleTypeFromToken.
        /// </summary>
        const int HandleTypeTokenCount = 27;
        /// <summary>
        /// Maps a device path to a drive, e.g. a volume device to C:. EnsureDeviceMap builds it
        /// once and never refreshes it, so drives added later are not resolved.
        /// </summary>
        static Dictionary<string, string> _deviceMap;

        /// <summary>
        /// Read-modify-write of the file's ACL: AddAccessRule merges the new rule into the existing
        /// entries, and then the whole descriptor is written back.
        /// </summary>
        private static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            //получаем подробности доступа к файлу
            FileSecurity fSecurity = File.GetAccessControl(fileName);
            //добавляем запись
            fSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));

            //устанавливаем измененную запись доступа
            File.SetAccessControl(fileName, fSecurity);
        }

        /// <summary>
        /// Grants the current user FullControl on the directory that contains pathToFile. With
        /// ContainerInherit alone, the rule flows to subdirectories but not to files in them. For a
        /// root path, Path.GetDirectoryName returns null and the DirectoryInfo constructor throws.
        /// </summary>
        public static void SetDirectorySecurityByFilePath(string pathToFile)
        {
            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
#pragma warning disable 219
            if (currentUser != null)
            {
                var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(pathToFile));
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                directorySecurity.AddAccessRule(
                        new FileSystemAccessRule(currentUser.Name,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                directoryInfo.SetAccessControl(directorySecurity);
            }
#pragma warning restore 219
        }

        /// <summary>
        /// Applies the same rule as SetDirectorySecurityByFilePath to directoryPath itself, and
        /// ignores null or empty paths.
        /// </summary>
        public static void SetDirectorySecurity(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                return;
            }

            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
#pragma warning disable 219

            if (currentUser != null)
            {
                var directoryInfo = new DirectoryInfo(directoryPath);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                directorySecurity.AddAccessRule(
                        new FileSystemAccessRule(currentUser.Name,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                directoryInfo.SetAccessControl(directorySecurity);
            }

#pragma warning restore 219
        }

        /// <summary>
        /// A missing file is left alone. A locked file is first waited on for up to 2000 ms, and on
        /// timeout nothing is deleted and no exception escapes. Sharing and lock violations are
        /// rethrown as ProcessFileUsingException, and every other failure is swallowed.
        /// </summary>
        public static void TryDeleteFile(string pathToFile)
        {
            // Read by the spin on the task thread and set when Execute times out, so the spin
            // stops instead of running on after this method has returned.
            bool timedOut = false;
            // Rights are granted first, then attributes such as ReadOnly are reset to Normal,
            // because File.Delete fails on a read-only file.
            Action setUserRulesAndClearAttributes = () =>
            {
                SetDirectorySecurityByFilePath(pathToFile);
                File.SetAttributes(pathToFile, FileAttributes.Normal);
            };

            try
            {
                if (File.Exists(pathToFile))
                {
                    var fileInfo = new FileInfo(pathToFile);
                    if (IsFileLocked(fileInfo))
                    {
                        // This spin ends when the file is free, or once Execute has timed out
                        // after 2000 ms.
                        Func<bool> spinUntilFileCanBeOpened = () =>
                        {
                            while (IsFileLocked(fileInfo) && !timedOut)
                            {
                                Thread.Sleep(200);
                            }

                            return true;
                        };

                        // Execute throws TimeoutException if the spin is still running after 2000
                        // ms, and the catch below then skips the delete.
                        Execute(spinUntilFileCanBeOpened, 2000, 5);

                        setUserRulesAndClearAttributes();
                        File.Delete(pathToFile);
                    }
                    else
                    {
                        setUserRulesAndClearAttributes();
                        File.Delete(pathToFile);
                    }
                }
            }
            catch (TimeoutException)
            {
                timedOut = true;
            }
            catch (IOException e)
            {
                // Keep the low 16 bits of the HRESULT, the Win32 error code: 0x80070020 & 0xFFFF
                // gives 32. The codes 32 and 33 are the Win32 sharing and lock violations.
                int errorCode = Marshal.GetHRForException(e) & ((1 << 16) - 1);

                if (errorCode == 32 || errorCode == 33)
                {
                    throw new ProcessFileUsingException(e.Message, e, pathToFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A process is added when one of its handle paths exactly equals fName. The comparison is
        /// ordinal and case-sensitive, so fName must be a full drive-letter or UNC path in the same
        /// form the enumerator yields. Each process causes a fresh walk of the whole system handle
        /// table, and processes that fail are skipped.
        /// </summary>
        public static List<Process> GetProcessesUsingFile(string fName)
        {
            //получим все процессы
            Process[] processes = Process.GetProcesses();
            var result = new List<Process>();

            //пробегаемся по имеющимся процессам и определяем, не использует ли кто-нибудь из них файл
            foreach (Process process in processes)
            {
                try
                {
                    if (GetOpenFilesEnumerator(process.Id).Contains(fName))
                    {
                        //добавляем в список кодов процессов
                        result.Add(process);
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// For a handle owned by another process, opens that process with duplicate-handle rights
        /// and copies the handle into this process before querying its name. A handle of our own
        /// process is used as is, and the process handle and the copy are closed in finally.
        /// </summary>
        private static bool GetFileNameFromHandle(IntPtr handle, int processId, out string fileName)
        {
            IntPtr ipCurrentProcess = NativeMethods.GetCurrentProcess();
            bool sameProcess = processId == NativeMethods.GetProcessId(ipCurrentProcess);
            SafeProcessHandle hProcess = null;
            SafeObjectHandle sourceHandle = null;

            try
            {
                if (!sameProcess)
                {
                    hProcess = NativeMethods.OpenProcess(
                        ProcessAccessRights.ProcessDupHandle,
                        true,
                        processId);

                    if (hProcess != null)
                    {
                        if (NativeMethods.DuplicateHandle(
                            hProcess.DangerousGetHandle(),
                            handle,
                            ipCurrentProcess,
                            out sourceHandle,
                            0,
                            false,
                            DuplicateHandleOptions.DuplicateSameAccess)
                            )
                        {
                            handle = sourceHandle.DangerousGetHandle();
                        }
                    }
                }

                // The name lookup runs on a pool thread and is given up after 200 ms.
                return GetFileNameFromHandle(handle, out fileName, 200);
            }
            finally
            {
                if (!sameProcess)
                {
                    if (hProcess != null)
                        hProcess.Close();

                    if (sourceHandle != null)
                        sourceHandle.Close();
                }
            }
        }

        /// <summary>
        /// Queues the query and waits up to wait ms. On timeout it returns false with an empty name
        /// while the pool thread keeps running.
        /// </summary>
        private static bool GetFileNameFromHandle(IntPtr handle, out string fileName, int wait)
        {
            using (var state = new FileNameFromHandleState(handle))
            {
                ThreadPool.QueueUserWorkItem(GetFileNameFromHandle, state);

                if (state.WaitOne(wait))
                {
                    fileName = state.FileName;
                    return state.RetValue;
                }

                fileName = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Pool-thread callback that fills the state and then signals the waiter.
        /// </summary>
        private static void GetFileNameFromHandle(object state)
        {
            var s = (FileNameFromHandleState)state;
            string filename;
            s.RetValue = GetFileNameFromHandle(s.Handle, out filename);
            s.FileName = filename;
            s.Set();
        }

        /// <summary>
        /// Queries the object name into a 512-byte buffer, and reallocates once to the size
        /// NtQueryObject reports if that is too small.
        /// </summary>
        private static bool GetFileNameFromHandle(IntPtr handle, out string fileName)
        {
            IntPtr pObjectName = IntPtr.Zero;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                int length = 0x200;  // 512 bytes

                RuntimeHelpers.PrepareConstrainedRegions();
                try { }
                finally
                {
                    pObjectName = Marshal.AllocHGlobal(length);
                }
                NtStatus ret = NativeMethods.NtQueryObject(
                    handle,
                    ObjectInformationClass.ObjectNameInformation,
                    pObjectName,
                    length,
                    out length);

                if (ret == NtStatus.StatusBufferOverflow)
                {
                    RuntimeHelpers.PrepareConstrainedRegions();
                    try { }
                    finally
                    {
                        Marshal.FreeHGlobal(pObjectName);
                        pObjectName = Marshal.AllocHGlobal(length);
                    }
                    ret = NativeMethods.NtQueryObject(
                        handle,
                        ObjectInformationClass.ObjectNameInformation,
                        pObjectName,
                        length,
                        out length);
                }

                if (ret == NtStatus.StatusSuccess)
                {
                    // The text starts 8 bytes into the buffer, and its character count comes from
                    // the returned length: for length 520, (520 - 9) / 2 = 255 characters. An
                    // empty name counts as failure.
                    fileName = Marshal.PtrToStringUni((IntPtr)((int)pObjectName + 8), (length - 9) / 2);

                    return fileName.Length > 0;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pObjectName);
            }

            fileName = String.Empty;
            return false;
        }

        /// <summary>
        /// Type name of a handle owned by processId; the handle is copied into this process first,
        /// as in GetFileNameFromHandle.
        /// </summary>
        private static bool GetHandleType(IntPtr handle, int processId, out SystemHandleType handleType)
        {
            string typeToken = GetHandleTypeToken(handle, processId);
            return GetHandleTypeFromToken(typeToken, out handleType);
        }

        private static bool GetHandleType(IntPtr handle, out SystemHandleType handleType)
        {
            string typeToken = GetHandleTypeToken(handle);
            return GetHandleTypeFromToken(typeToken, out handleType);
        }

        /// <summary>
        /// Linear search from index 1, where the index of the match becomes the enum value, e.g.
        /// File at index 26 gives OB_TYPE_FILE. No match yields ObTypeUnknown and false.
        /// </summary>
        private static bool GetHandleTypeFromToken(string token, out SystemHandleType handleType)
        {
            for (int i = 1; i < HandleTypeTokenCount; i++)
            {
                if (HandleTypeTokens[i] == token)
                {
                    handleType = (SystemHandleType)i;
                    return true;
                }
            }

            handleType = SystemHandleType.ObTypeUnknown;
            return false;
        }

        private static string GetHandleTypeToken(IntPtr handle, int processId)
        {
            IntPtr ipCurrentProcess = NativeMethods.GetCurrentProcess();
            bool sameProcess = processId == NativeMethods.GetProcessId(ipCurrentProcess);
            SafeProcessHandle hProcess = null;
            SafeObjectHandle sourceHandle = null;

            try
            {
                if (!sameProcess)
                {
                    hProcess = NativeMethods.OpenProcess(
                        ProcessAccessRights.ProcessDupHandle,
                        true,
                        processId);

                    if (NativeMethods.DuplicateHandle(
                        hProcess.DangerousGetHandle(),
                        handle,
                        ipCurrentProcess,
                        out sourceHandle,
                        0,
                        false,
                        DuplicateHandleOptions.DuplicateSameAccess)
                        )
                    {
                        handle = sourceHandle.DangerousGetHandle();
                    }
                }

                return GetHandleTypeToken(handle);
            }
            finally
            {
                if (!sameProcess)
                {
                    if (hProcess != null)
                        hProcess.Close();

                    if (sourceHandle != null)
                        sourceHandle.Close();
                }
            }
        }

        /// <summary>
        /// Two-call pattern: the first NtQueryObject, given no buffer, only reports the needed
        /// length, and the second fills a buffer of that size. The type name is read as a
        /// null-terminated string starting 0x60 bytes in, and failure gives an empty string.
        /// </summary>
        private static string GetHandleTypeToken(IntPtr handle)
        {
            int length;
            NativeMethods.NtQueryObject(
                handle,
                ObjectInformationClass.ObjectTypeInformation,
                IntPtr.Zero,
                0,
                out length);

            IntPtr pObjectName = IntPtr.Zero;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try { }
                finally
                {
                    pObjectName = Marshal.AllocHGlobal(length);
                }
                if (NativeMethods.NtQueryObject(
                    handle,
                    ObjectInformationClass.ObjectTypeInformation,
                    pObjectName,
                    length,
                    out length) == NtStatus.StatusSuccess)
                {
                    return Marshal.PtrToStringUni((IntPtr)((int)pObjectName + 0x60));
                }

            }
            finally
            {
                Marshal.FreeHGlobal(pObjectName);
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries prefixes from longest to shortest by cutting at each backslash from the end. If
        /// \Device\HarddiskVolume2 maps to C:, then \Device\HarddiskVolume2\Data\a.txt first tries
        /// \Device\HarddiskVolume2\Data and then matches, giving C:\Data\a.txt.
        /// \Device\LanmanRedirector\srv\share\f.txt becomes Z:\f.txt if a mapped drive keyed on
        /// srv\share exists; otherwise it matches the prefix entry and becomes \\srv\share\f.txt.
        /// </summary>
        private static bool ConvertDevicePathToDosPath(string devicePath, out string dosPath)
        {
            EnsureDeviceMap();

            int i = devicePath.Length;

            // Stops when i reaches 0 or no backslash is left, so the empty prefix is never looked
            // up.
            while (i > 0 && (i = devicePath.LastIndexOf('\\', i - 1)) != -1)
            {
                string drive;

                if (_deviceMap.TryGetValue(devicePath.Substring(0, i), out drive))
                {
                    dosPath = drive + devicePath.Substring(i);
                    return dosPath.Length > 0;
                }
            }

            dosPath = String.Empty;
            return false;
        }

        /// <summary>
        /// Lock-free lazy start: racing threads may each build a map, but CompareExchange publishes
        /// only the first, and later callers share that instance.
        /// </summary>
        private static void EnsureDeviceMap()
        {
            if (_deviceMap == null)
            {
                var deviceMap = BuildDeviceMap();
                Interlocked.CompareExchange(ref _deviceMap, deviceMap, null);
            }
        }

        /// <summary>
        /// Maps each drive's QueryDosDevice target to its letter, e.g. C:\ is queried as C:.
        /// Dictionary.Add throws ArgumentException if two drives resolve to the same normalized
        /// device name.
        /// </summary>
        private static Dictionary<string, string> BuildDeviceMap()
        {
            string[] logicalDrives = Environment.GetLogicalDrives();
            var deviceMap = new Dictionary<string, string>(logicalDrives.Length);
            var lpTargetPath = new StringBuilder(MaxPath);

            foreach (string drive in logicalDrives)
            {
                string lpDeviceName = drive.Substring(0, 2);
                NativeMethods.QueryDosDevice(lpDeviceName, lpTargetPath, MaxPath);
                deviceMap.Add(NormalizeDeviceName(lpTargetPath.ToString()), lpDeviceName);
            }

            // Add the handler for network paths
            deviceMap.Add(NetworkDevicePrefix.Substring(0, NetworkDevicePrefix.Length - 1), @"\");
            return deviceMap;
        }

        /// <summary>
        /// Drops the first path segment after the network prefix, so mapped drives are keyed on
        /// server and share: \Device\LanmanRedirector\abc\srv\share becomes
        /// \Device\LanmanRedirector\srv\share. With no further backslash, IndexOf gives -1, the
        /// substring starts at 0, and the whole name is appended to the prefix. Other names come
        /// back unchanged.
        /// </summary>
        private static string NormalizeDeviceName(string deviceName)
        {
            if (String.Compare(deviceName, 0, NetworkDevicePrefix, 0, NetworkDevicePrefix.Length, StringComparison.InvariantCulture) == 0)
            {
                string shareName = deviceName.Substring(deviceName.IndexOf('\\', NetworkDevicePrefix.Length) + 1);
                return NetworkDevicePrefix + shareName;
            }
            return deviceName;
        }
        #endregion
    }
}
