/*
 * Wraps native memory for the rest of the program. Windows forwards raw block copies to the memcpy
 * export and writes HRESULT codes to the log. WinPointer owns one block, from GlobalAlloc or
 * Marshal.StringToHGlobalAnsi, hands it out as an IntPtr through implicit conversion or offset
 * addition, and frees it in Dispose. A static counter rises with each constructor call and falls
 * with each free, so Count gives the number of blocks not yet disposed. WinMenuHandle only reports
 * whether its handle is zero.
 */
using MIVITIX_Logging;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SelvaRen
{
    public class Windows
    {
        #region Win32 Externals

         /// <summary>
        /// Win32 CopyMemory function
        /// </summary>
        [DllImport("NTDLL.dll", EntryPoint = "memcpy")]
        private static extern void memcpy(
            IntPtr destination, // pointer to destination memory block
            IntPtr source, // pointer to source memory block
            int length // size of a block in bytes
            );

        #endregion

        #region Internal Static Methods

        /// <summary>
        /// The size is in bytes and the blocks must not overlap, since memcpy gives no guarantee
        /// for overlapping ranges.
        /// </summary>
        internal static void CopyMemory(IntPtr destination, IntPtr source, int size)
        {
            memcpy(destination, source, size);
        }

        #endregion Internal Static Methods

        #region Public Static Methods

        /// <summary>
        /// Logs a HRESULT code error message.
        /// </summary>
        /// <param name="errCode"></param>
        /// <param name="message"></param>
        public static void LogHResult(Int32 errCode, string message)
        {
            Log.Error($"\"{message}\" - HResult Error: {errCode}");
        }

        #endregion
    }

    public struct WinPointer : IDisposable
    {
        #region Win32 Externals

        /// <summary>
        /// Flags used with the GlobalAlloc function
        /// </summary>
        [Flags]
        private enum GlobalMemoryFlags
        {
            /// <summary><para>Allocates fixed memory.</para>
            /// <para>The return value is a pointer to the memory object.</para></summary>
            Pointer = 0x000,
            /// <summary><para>Initializes memory contents to zero.</para></summary>
            ZeroInit = 0x040,
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(GlobalMemoryFlags flags, Int32 size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(
            IntPtr pointer // handle that identifies the memory object to free
            );

        #endregion

        #region Static Fields

        /// <summary>
        /// This count is shared by all instances. Dispose lowers it only when the pointer is
        /// non-zero.
        /// </summary>
        private static Int32 _count;

        #endregion

        #region Instance Fields

        private IntPtr _pointer;

        #endregion

        public static implicit operator IntPtr(WinPointer p)
        {
            return p._pointer;
        }

        public static IntPtr operator +(WinPointer p, Int32 offset)
        {
            // The offset is added in 64 bits and this WinPointer keeps its own address. For
            // example, pointer 0x1000 plus 16 gives 0x1010.
            return new IntPtr(p._pointer.ToInt64() + offset);
        }

        #region Constructors

        public WinPointer(Int32 size)
            : this(size, null, 1)
        {
        }

        public WinPointer(Int32 size, string purpose)
            : this(size, purpose, 1)
        {
        }

        /// <summary>
        /// The public constructors pass 1 and this constructor adds one, so Log.Verbose receives 2.
        /// </summary>
        private WinPointer(Int32 size, string purpose, int libCallDepth)
        {
            libCallDepth++;

            // The block is fixed and zero-filled. If allocation fails, the result is zero, IsFreed
            // reports true and the count still rises.
            _pointer = GlobalAlloc(GlobalMemoryFlags.ZeroInit, size);

            Log.Verbose(
                purpose == null
                    ? $":MEM: Allocated {size} bytes to pointer {_pointer}"
                    : $":MEM: Allocated {size} bytes to pointer {_pointer} for {purpose}",
                libCallDepth);

            _count++;
        }

        private WinPointer(string source, int libCallDepth)
        {
            libCallDepth++;

            // A null source gives a zero pointer.
            _pointer = Marshal.StringToHGlobalAnsi(source);

            // This size is only used for the log: the byte count plus one for the terminating
            // zero. For example, "abc" logs 4 and null logs 0.
            int size = source == null ? 0 : Encoding.Default.GetByteCount(source) + 1;
            Log.Verbose($":MEM: Allocated {size} bytes to pointer {_pointer}", libCallDepth);

            _count++;
        }

        public static WinPointer MakeAnsiStringPointer(string source)
        {
            return new WinPointer(source, 1);
        }

        #endregion

        #region Public Instance Properties

        public bool IsFreed => _pointer == IntPtr.Zero;

        #endregion Public Instance Properties

        #region Public Instance Methods

        /// <summary>
        /// Only the copy that Dispose is called on has its field zeroed, because WinPointer is a
        /// struct; other copies still hold the address.
        /// </summary>
        public void Dispose()
        {
            if (_pointer != IntPtr.Zero)
            {
                // GlobalFree returns zero on success. On failure the error is logged, but the
                // pointer is still cleared and the count still lowered.
                if (GlobalFree(_pointer) != IntPtr.Zero)
                {
                    Windows.LogHResult(Marshal.GetLastWin32Error(), $"Failed to free pointer {_pointer}");
                }
                Log.Verbose($":MEM: Freed pointer {_pointer}");

                _count--;

                _pointer = IntPtr.Zero;
            }

            GC.SuppressFinalize(this);
        }

        #endregion Public Instance Methods

        #region Public Static Properties

        internal static int Count => _count;

        #endregion

    }

    public struct WinMenuHandle
    {
        private IntPtr hMenu;

        /// <summary>
        /// The handle is zero by default, so a new WinMenuHandle reports true.
        /// </summary>
        public bool IsDestroyed => hMenu == IntPtr.Zero;

        public override string ToString()
        {
            if (hMenu != IntPtr.Zero)
                return string.Format("WinMenuHandle {0}", hMenu);
            else
                return "WinHandle NULL";
        }
    }
}
