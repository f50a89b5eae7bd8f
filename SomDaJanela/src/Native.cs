/*
 * Gathers the native declarations for listing processes and windows, reading their styles, titles,
 * class names and image paths, and activating WASAPI process-loopback capture. ActivationParams,
 * BlobVariant and WaveFormat match the native structures that Capture fills and passes by
 * reference when it activates and initializes its audio client. WindowTitle, ClassName and
 * ProcessPath hold no state. Each of them wraps a string-returning call in a StringBuilder.
 * ProcessPath opens and always closes its own process handle, and returns "" when the process
 * can't be opened or queried.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SomDaJanela
{
    /// <summary>
    /// Windows calls. Library names go without ".dll", which Windows resolves the same way.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// Access right that lets a process handle be waited on until the process ends.
        /// </summary>
        public const uint SYNCHRONIZE = 0x00100000;
        /// <summary>
        /// The least access that QueryFullProcessImageNameW needs; ProcessPath asks only for this.
        /// </summary>
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        /// <summary>
        /// Last error OpenProcess leaves when the pid names no running process.
        /// </summary>
        public const int ERROR_INVALID_PARAMETER = 87;
        /// <summary>
        /// GetWindowLong index for the extended style, in which WS_EX_TOOLWINDOW and
        /// WS_EX_APPWINDOW are bits.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOOLWINDOW = 0x00000080;
        public const int WS_EX_APPWINDOW = 0x00040000;
        /// <summary>
        /// GetWindow command that returns the owner window, or IntPtr.Zero when there is none.
        /// </summary>
        public const uint GW_OWNER = 4;
        /// <summary>
        /// DwmGetWindowAttribute gives a nonzero int for this attribute when the window is cloaked,
        /// meaning it is hidden by the compositor even if IsWindowVisible says otherwise.
        /// </summary>
        public const int DWMWA_CLOAKED = 14;
        /// <summary>
        /// Info class for the list of processes. When the buffer is too small,
        /// NtQuerySystemInformation returns STATUS_INFO_LENGTH_MISMATCH and puts the size it needs
        /// in returnLength.
        /// </summary>
        public const int SystemProcessInformation = 5;
        public const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
        /// <summary>
        /// AudioSessionState value of a session that has ended.
        /// </summary>
        public const int AudioStateExpired = 2;
        /// <summary>
        /// Device path, activation type and VT_BLOB tag that Capture passes to
        /// ActivateAudioInterfaceAsync for process loopback.
        /// </summary>
        public const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = @"VAD\Process_Loopback";
        public const uint AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;
        public const ushort VT_BLOB = 65;
        public const ushort WAVE_FORMAT_IEEE_FLOAT = 3;
        /// <summary>
        /// Taken from the interface's Guid attribute, so it always matches the declared interface.
        /// </summary>
        public static readonly Guid IID_IAudioSessionManager2 = typeof(IAudioSessionManager2).GUID;

        public enum DataFlow { Render = 0 }

        [Flags]
        public enum DeviceState : uint { ACTIVE = 1 }

        public delegate bool EnumWindowsProc(IntPtr window, IntPtr param);

        /// <summary>
        /// RTL_OSVERSIONINFOW. dwOSVersionInfoSize must hold Marshal.SizeOf of this struct before
        /// RtlGetVersion fills the rest.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OsVersionInfo
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
        }

        /// <summary>
        /// AUDIOCLIENT_ACTIVATION_PARAMS with its AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ActivationParams
        {
            /// <summary>
            /// ActivationType is followed by the two loopback fields, 12 bytes in all, which
            /// Capture passes as the blob size.
            /// </summary>
            public uint ActivationType;
            public uint TargetProcessId;
            public uint ProcessLoopbackMode;
        }

        /// <summary>
        /// A PROPVARIANT holding a BLOB.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BlobVariant
        {
            /// <summary>
            /// vt and three reserved ushorts fill 8 bytes, so size sits at offset 8. The data
            /// pointer sits at 16 on 64-bit and at 12 on 32-bit, matching PROPVARIANT's BLOB.
            /// </summary>
            public ushort vt;
            public ushort reserved1, reserved2, reserved3;
            public uint size;
            public IntPtr data;
        }

        /// <summary>
        /// WAVEFORMATEX.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct WaveFormat
        {
            /// <summary>
            /// Pack = 2 gives WAVEFORMATEX's 18 bytes. cbSize stays 0 when left unset, meaning no
            /// extra format bytes follow.
            /// </summary>
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Returns an HRESULT at once. The result arrives later through the handler, and operation
        /// is only read after that.
        /// </summary>
        [DllImport("mmdevapi", CharSet = CharSet.Unicode)]
        public static extern int ActivateAudioInterfaceAsync(string deviceInterfacePath, ref Guid iid, ref BlobVariant activationParams,
            IActivateAudioInterfaceCompletionHandler handler, out IActivateAudioInterfaceAsyncOperation operation);

        /// <summary>
        /// Returns an NTSTATUS, 0 on success.
        /// </summary>
        [DllImport("ntdll")]
        public static extern int RtlGetVersion(ref OsVersionInfo info);

        [DllImport("ntdll")]
        public static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returnLength);

        /// <summary>
        /// SetLastError is on so Marshal.GetLastWin32Error is meaningful after a zero handle.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

        [DllImport("kernel32")]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder path, ref int size);

        /// <summary>
        /// Registers the calling thread with the multimedia scheduler under the named task. It
        /// returns IntPtr.Zero on failure.
        /// </summary>
        [DllImport("avrt", CharSet = CharSet.Unicode)]
        public static extern IntPtr AvSetMmThreadCharacteristics(string task, ref uint taskIndex);

        [DllImport("user32")]
        public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);

        [DllImport("user32")]
        public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr param);

        [DllImport("user32")]
        public static extern bool IsWindow(IntPtr window);

        [DllImport("user32")]
        public static extern bool IsWindowVisible(IntPtr window);

        [DllImport("user32")]
        public static extern bool IsIconic(IntPtr window);

        [DllImport("user32", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32")]
        public static extern IntPtr GetWindow(IntPtr window, uint command);

        [DllImport("user32")]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextLengthW(IntPtr window);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr window, StringBuilder text, int max);

        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr window, StringBuilder name, int max);

        [DllImport("dwmapi")]
        public static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

        /// <summary>
        /// The window's title, "" for none.
        /// </summary>
        public static string WindowTitle(IntPtr window)
        {
            // The length excludes the terminator, so 1 is added: a 3-character title gets capacity
            // 4, and a window with no title gets capacity 1 and yields "".
            var text = new StringBuilder(GetWindowTextLengthW(window) + 1);
            GetWindowTextW(window, text, text.Capacity);
            return text.ToString();
        }

        /// <summary>
        /// The window's class name, "" for none.
        /// </summary>
        public static string ClassName(IntPtr window)
        {
            // 256 is the longest a window class name can be.
            var name = new StringBuilder(256);
            GetClassNameW(window, name, name.Capacity);
            return name.ToString();
        }

        /// <summary>
        /// The full image path of a process, "" when it can't be had.
        /// </summary>
        public static string ProcessPath(uint pid)
        {
            var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return "";
            try
            {
                var path = new StringBuilder(1024);
                // On input, size is the buffer's capacity in characters. On success it becomes the
                // length written, without the terminator.
                var size = path.Capacity;
                return QueryFullProcessImageNameW(process, 0, path, ref size) ? path.ToString() : "";
            }
            finally { CloseHandle(process); }
        }
    }
}
