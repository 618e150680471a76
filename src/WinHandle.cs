namespace SelvaRen
{
	using System;
	using System.Runtime.InteropServices;
	using MIVITIX_Logging;

	/// <summary>
	/// Enclosure for use with an unmanaged HANDLE - allocates and frees GLOBAL memory.
	/// </summary>
	public struct WinHandle : IDisposable
	{
		// This is the HANDLE handle.
		internal IntPtr Handle;

		// This is a counter of how many HANDLE handles are outstanding.
		private static int count = 0;

		/// <summary>
		/// Counts Lock calls that succeeded minus Unlock calls that succeeded, across all
		/// instances. It is a plain static int with no locking, so it is only reliable when called
		/// from a single thread.
		/// </summary>
		private static int lockCount = 0;

		/// <summary>
		/// The set of flags which may be used to allocate memory.
		/// </summary>
		[Flags]
		private enum GlobalMemoryFlags
		{
			/// <summary>
			/// Allocates moveable memory (returns a memory handle).
			/// </summary>
			Handle = 0x0002, // GMEM_MOVEABLE
			/// <summary>
			/// Initializes the memory contents to zero.
			/// </summary>
			ZeroInit = 0x0040, // GMEM_ZEROINIT
			/// <summary>
			/// The handle returned is invalid.
			/// </summary>
			Invalid = unchecked((int)0x8000) // GMEM_INVALID_HANDLE
		}

		/// <summary>
		/// Allocates a global memory region and returns a handle to it.
		/// </summary>
		/// <param name="flags">A collection of flags describing the desired allocation.</param>
		/// <param name="size">The size of the memory block to allocate, in bytes.</param>
		/// <returns>A global handle to the allocated memory object, if successful. Otherwise limited error information is available through GetLastError.</returns>
		/// <remarks>
		/// Address space that is reserved and committed, using VirtualAlloc, is accounted for as memory usage by the global memory functions. 
		/// For example, calling VirtualAlloc with MEM_COMMIT to allocate memory then calling GlobalMemoryStatusEx will indicate the amount of available physical memory has decreased by the amount allocated with VirtualAlloc.
		/// </remarks>
		[DllImport("kernel32.dll", SetLastError = true)] 
		private static extern IntPtr GlobalAlloc(GlobalMemoryFlags flags, IntPtr size);

		/// <summary>
		/// Determines if a handle is valid.
		/// </summary>
		/// <param name="handle">A handle to a global memory block.</param>
		/// <returns>The return value is the memory block's status flags, 
		/// or GMEM_INVALID_HANDLE if the handle is not valid.</returns>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern GlobalMemoryFlags GlobalFlags(IntPtr handle);


		/// <summary>
		/// Frees an unlocked global memory object.
		/// </summary>
		/// <param name="handle">A handle to a global memory block.</param>
		/// <returns>If the function succeeds, the return value is NULL. If it fails, it returns a handle 
		/// to the global memory object that could not be freed; use GetLastError to retrieve information about the error. 
		/// If the same handle is passed to GlobalFree a second time, 
		/// GlobalFree returns that handle to indicate failure, but GetLastError still retrieves ERROR_SUCCESS rather than 
		/// the ERROR_INVALID_HANDLE you might expect. This is by design, not a bug.
		/// If the hMem parameter is NULL, then GetLastError retrieves an indeterminate error code.
		///</returns>
		[DllImport("kernel32.dll", SetLastError = true)] 
		private static extern IntPtr GlobalFree(IntPtr handle);


		/// <summary>
		/// Locks a global memory object and returns a pointer to the first byte of the object's memory block.
		/// The memory object must have been allocated with the GMEM_MOVEABLE flag for this function to succeeed.
		/// </summary>
		/// <param name="handle">The memory handle to lock.</param>
		/// <returns>Pointer to the memory block, if successful, otherwise NULL - call GetLastError for more info.</returns>
		[DllImport("kernel32.dll", SetLastError = true)] 
		private static extern IntPtr GlobalLock(IntPtr handle);


		/// <summary>
		/// Decrements the lock count associated with a memory object allocated with GMEM_MOVEABLE.
		/// This function has no effect on memory objects allocated with GMEM_FIXED.
		/// </summary>
		/// <param name="handle">The handle to the global memory block.</param>
		/// <returns>True if the lock count is decremented to zero, otherwise false - call GetLastError to find out if this is the case.</returns>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GlobalUnlock(IntPtr handle);


		/// <summary>
		/// Returns the current size of a global memory object, in bytes.
		/// </summary>
		/// <param name="handle">A handle to a global memory block.</param>
		/// <returns>If the function succeeds, the return value is the size of the specified global memory object, in bytes. 
		/// If the function fails, the return value is zero. To get extended error information, call GetLastError.</returns>
		/// <remarks>If the specified global memory block is moveable and has been discarded, 
		/// the return value is zero bytes. Calling GetLastError returns the value ERROR_DISCARDED in this case.</remarks>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern int GlobalSize(IntPtr handle);

		/// <summary>
		/// NULL value for WinHandle object.
		/// </summary>
		public static WinHandle Null
		{
			// Zero handle with no allocation and no change to count. Dispose on it only logs, so
			// it is harmless to dispose.
			get { return new WinHandle(); }
		}


		/// <summary>
		/// Constructor - allocates global memory of specified size.
		/// </summary>
		/// <param name="size">The size of global memory to allocate, in bytes.</param>
		/// <exception cref="InsufficientMemoryException">
		/// Thrown if the global allocation fails.
		/// </exception>
		public WinHandle(long size)
			: this(size, true, null, 1)
		{
		}


		/// <summary>
		/// Internal constructor - allocates global memory of specified size, uses passed call level to adjust log nesting depth.
		/// </summary>
		/// <param name="size">The size of global memory to allocate, in bytes.</param>
		/// <param name="zeroInit">Specifies whether the memory is to be initialised to zero, some structures require this.</param>
		/// <param name="purpose">Optional purpose, used to identify this allocation in the log.</param>
		/// <param name="libCallDepth">The call level of /calling/ code, for adjusting the nesting depth of log messages.</param>
		/// <exception cref="InsufficientMemoryException">
		/// Thrown if the global allocation fails.
		/// </exception>
		public WinHandle(long size, bool zeroInit, string purpose, int libCallDepth)
		{
			// A struct constructor must assign every field before it can return, including on the
			// size-zero path below.
			Handle = IntPtr.Zero;
			// Incremented once at each level so that log nesting reflects this constructor as one
			// extra frame below the caller.
			libCallDepth++;

			// A zero size yields a Null handle instead of calling GlobalAlloc, so count is not
			// incremented and Lock on the result throws.
			if (size == 0)
			{
				Log.Verbose(":MEM: Created NULL handle", libCallDepth);
				return;
			}

			Handle = AllocateMemory(size, zeroInit, purpose, libCallDepth);
		}

		/// <summary>
		/// Internal method to allocate global memory of specified size, uses passed call level to adjust log nesting depth.
		/// </summary>
		/// <param name="size">The size of global memory to allocate, in bytes.</param>
		/// <param name="zeroInit">Specifies whether the memory is to be initialised to zero, some structures require this.</param>
		/// <param name="purpose">Optional purpose, used to identify this allocation in the log.</param>
		/// <param name="libCallDepth">The call level of /calling/ code, for adjusting the nesting depth of log messages.</param>
		/// <exception cref="InsufficientMemoryException">
		/// Thrown if the global allocation fails.
		/// </exception>
		private static IntPtr AllocateMemory(long size, bool zeroInit, string purpose, int libCallDepth)
		{
			// Always moveable memory, which GlobalLock needs. The returned value is a handle, not
			// a pointer, so it must be locked before the memory is touched.
			var flags = GlobalMemoryFlags.Handle;
			if (zeroInit)
				flags |= GlobalMemoryFlags.ZeroInit;

			// new IntPtr(long) throws OverflowException in a 32-bit process when size does not fit
			// in 32 bits. A negative size is passed through to GlobalAlloc unchecked.
			IntPtr newHandle = GlobalAlloc(flags, new IntPtr(size));
			if (newHandle == IntPtr.Zero)
			{
				string detail = String.Format("Failed to allocate handle to {0} bytes", size);
				Windows.LogHResult(Marshal.GetLastWin32Error(), detail);
				throw new InsufficientMemoryException(detail);
			}

			// Incremented only after a non-zero handle comes back, so a failed allocation never
			// shows up in the count.
			count++;
			if (purpose == null)
				Log.Verbose(String.Format(":MEM: Allocated {0} bytes to handle {1} ({2} handles)", size, newHandle, count), libCallDepth);
			else
				Log.Verbose(String.Format(":MEM: Allocated {0} bytes to handle {1} for {3} ({2} handles)", size, newHandle, count, purpose), libCallDepth);

			return newHandle;
		}

		/// <summary>
		/// Static method - build a global allocation containing an ANSI text string.
		/// </summary>
		/// <param name="source">The string to be converted.</param>
		/// <returns>Handle to the allocatged global memory containing the result.</returns>
		public static WinHandle MakeAnsiStringHandle(string source)
		{
			// Depth 1 stands for this public overload, so the log nests one level below the
			// caller.
			return MakeAnsiStringHandle(source, "ANSI format string", 1);
		}

		/// <summary>
		/// Static method - build a global allocation containing an ANSI text string, uses passed call level to adjust log nesting depth.
		/// </summary>
		/// <param name="source">The string to be converted.</param>
		/// <param name="purpose">Purpose for memory deallocation logging.</param>
		/// <param name="libCallDepth">The call level of /calling/ code, for adjusting the nesting depth of log messages.</param>
		/// <returns>Handle to the allocatged global memory containing the result.</returns>
		public static WinHandle MakeAnsiStringHandle(string source, string purpose, int libCallDepth)
		{
			libCallDepth++;
			// Encoding.Default is the system ANSI code page, as for StringToHGlobalAnsi, which under
			// Mono ends the text at its first NUL and so loses the rest of a multi-string.
			byte[] bytes = System.Text.Encoding.Default.GetBytes(source);
			// The block holds every encoded byte and, zero-filled, a NUL after them. For example,
			// "abc" gives a 4-byte block.
			int length = bytes.Length;
			WinHandle dest = new WinHandle(length == 0 ? 0 : length + 1, true, purpose, libCallDepth);

			// An empty source returns a Null handle, since the constructor skipped allocation for
			// size zero.
			if (length == 0)
				return dest;

			IntPtr buffer = Marshal.AllocHGlobal(length);
			Marshal.Copy(bytes, 0, buffer, length);
			try
			{
				// Lock is evaluated before CopyMemory runs. If it throws, the temporary ANSI
				// buffer is still freed by the finally block, but dest is not disposed and its
				// count stays incremented.
				Windows.CopyMemory(dest.Lock(), buffer, length);
				dest.Unlock();
			}
			finally
			{
				// The temporary buffer is freed whether or not the copy succeeded. Only dest
				// outlives this method.
				Marshal.FreeHGlobal(buffer);
			}

			return dest;
		}


		/// <summary>
		/// Consumes an existing handle.
		/// </summary>
		/// <param name="handle">An existing handle to be consumed.</param>
		public WinHandle(IntPtr handle)
		{
			// Takes ownership of a handle made elsewhere. Accept throws InvalidOperationException
			// if GlobalFlags reports the handle invalid, and skips counting for zero.
			Handle = handle;
			Accept(1);
		}


		/// <summary>
		/// Tests whether this WinHandle structure refers to a valid handle.
		/// </summary>
		public bool IsValid
		{
			get
			{
				// GlobalFlags returns the state flags or GMEM_INVALID_HANDLE. Only an exact match
				// with Invalid is treated as invalid.
				return GlobalFlags(Handle) != GlobalMemoryFlags.Invalid;
			}
		}


		/// <summary>
		/// Accepts the responsibility for this handle.
		/// </summary>
		public void Accept()
		{
			Accept(1);
		}

		/// <summary>
		/// Internal method to Accepts the responsibility for this handle, uses passed call level to adjust log nesting depth.
		/// </summary>
		/// <param name="libCallDepth">The call level of /calling/ code, for adjusting the nesting depth of log messages.</param>
		private void Accept(int libCallDepth)
		{
			// Keeps log depth consistent whether this is reached from the public Accept or from
			// the IntPtr constructor.
			libCallDepth++;

			if (Handle == IntPtr.Zero)
			{
				Log.Verbose(":MEM: Took NULL handle", libCallDepth);
				return;
			}

			// Validated before counting, so an invalid handle throws and leaves count unchanged.
			if (!IsValid)
				throw new InvalidOperationException(String.Format("Attempted to accept responsibility for invalid handle {0}", Handle));

			// Accepting the same handle twice counts it twice, because nothing here records which
			// handles are already counted.
			count++;
			Log.Verbose(String.Format(":MEM: Took handle {0} ({1} handles)", Handle, count), libCallDepth);
		}


		/// <summary>
		/// Relinquish responsibility for the handle to another party.
		/// </summary>
		/// <returns>The handle.</returns>
		public IntPtr Relinquish()
		{
			if (Handle == IntPtr.Zero)
			{
				Log.Verbose(":MEM: Gave NULL handle", 1);
				return IntPtr.Zero;
			}

			// The caller now owns the memory and must free it. This copy is zeroed, but other
			// copies of the struct still hold the raw handle, since WinHandle is a value type.
			count--;
			Log.Verbose(String.Format(":MEM: Gave handle {0} ({1} handles)", Handle, count), 1);

			IntPtr result = Handle;
			Handle = IntPtr.Zero;
			return result;
		}


		/// <summary>
		/// Lock the allocation to ensure a consistent memory address.
		/// </summary>
		/// <returns>A pointer to the locked memory.</returns>
		public IntPtr Lock()
		{
			if (Handle == IntPtr.Zero)
				throw new InvalidOperationException("Failed to lock handle, cannot lock NULL.");

			IntPtr result = GlobalLock(Handle);

			// A zero result is treated as failure only when the last error is non-zero. With error
			// 0, a zero pointer is returned and lockCount is still incremented.
			if (result == IntPtr.Zero)
			{
				int hr = Marshal.GetLastWin32Error();
				if (hr != 0)
				{
					string detail = String.Format("Failed to lock handle {0}", Handle);
					Windows.LogHResult(hr, detail);
					throw new InvalidOperationException(detail);
				}
			}

			Log.Verbose(String.Format(":MEM: Locked handle {0}, giving pointer {1}", Handle, result), 1);
			lockCount++;
			return result;
		}

		/// <summary>
		/// Unlock the allocation - decrements the lock count on the allocation.
		/// </summary>
		public void Unlock()
		{
			if (Handle == IntPtr.Zero)
				throw new InvalidOperationException("Failed to unlock handle, cannot unlock NULL.");

			// GlobalUnlock returns false both on failure and when the lock count reaches zero.
			// Only a non-zero last error separates the two.
			if (!GlobalUnlock(Handle))
			{
				int hr = Marshal.GetLastWin32Error();
				if (hr != 0)
				{
					Windows.LogHResult(hr, string.Format("Failed to unlock handle {0}", Handle));
					// On an unlock failure, lockCount is left unchanged and nothing is thrown.
					return;
				}
			}

			Log.Verbose(String.Format(":MEM: Unlocked handle {0}", Handle), 1);
			lockCount--;
		}


		/// <summary>
		/// Updates the current handle, adjusting the handle count as required (the old handle may have been freed).
		/// </summary>
		/// <param name="oldHandle">The handle which is being replaced.</param>
		public void Update(WinHandle oldHandle)
		{
			// Ignore updates of the same handle.
			if (oldHandle.Handle == Handle)
				return;

			// If the old handle was valid, adjust the count.
			if (oldHandle.Handle != IntPtr.Zero)
			{
				// Handles the case where a native call may have reallocated or replaced the
				// memory. The old handle's count is released and the new one is counted, and equal
				// handles are skipped.
				count--;
				Log.Verbose(String.Format(":MEM: Gave handle {0} ({1} handles)", oldHandle.Handle, count), 1);
			}

			// If the new handle is valid, adjust the count.
			if (Handle != IntPtr.Zero)
			{
				count++;
				Log.Verbose(String.Format(":MEM: Took handle {0} ({1} handles)", Handle, count), 1);
			}
		}


		/// <summary>
		/// Checks whether the handle has been freed.
		/// </summary>
		public bool IsFreed
		{
			// True for any zero handle, including one that was never allocated. It does not show
			// whether a non-zero handle has been freed.
			get { return Handle == IntPtr.Zero; }
		}


		/// <summary>
		/// Alias for <see cref="IsFreed"/>. Has the same meaning as <see cref="IsFreed"/>.
		/// </summary>
		/// <seealso cref="IsFreed"/>
		public bool IsNull
		{
			get { return IsFreed; }
		}


		/// <summary>
		/// Produces a string representing this global memory pack.
		/// </summary>
		/// <returns>A string that describes the size of the memory block at the handle.</returns>
		public override string ToString()
		{
			if (Handle == IntPtr.Zero)
				return "WinHandle NULL";

			// GlobalSize returns 0 on failure, so an invalid handle prints as 0 bytes.
			return string.Format("WinHandle {0} bytes at {1}", GlobalSize(Handle), Handle);
		}


		/// <summary>
		/// Frees the handle if there is one.
		/// </summary>
		public void Dispose()
		{
			if (Handle == IntPtr.Zero)
			{
				Log.Verbose(":MEM: Freed NULL handle.", 1);
				return;
			}

			// Checked before GlobalFree because a second GlobalFree on the same handle does not
			// set a useful last error. An invalid handle is only logged and is not zeroed.
			if (!IsValid)
			{
				Log.Warning(String.Format("Failed to free handle {0}, handle is not valid", Handle), 1);
				return;
			}

			// A non-zero return from GlobalFree means the free failed. The handle is kept and
			// count is not decremented, so the failure appears in the logged totals.
			if (GlobalFree(Handle) != IntPtr.Zero)
			{
				string detail = String.Format("Failed to free handle {0}", Handle);
				Windows.LogHResult(Marshal.GetLastWin32Error(), detail);
				return;
			}

			count--;
			Log.Verbose(String.Format(":MEM: Freed handle {0} ({1} handles)", Handle, count), 1);
			// Only this copy is cleared. Other struct copies still hold the freed value, and the
			// IsValid check above stops them from freeing it again.
			Handle = IntPtr.Zero;
		}
		



		// Additional logging methods.

		/// <summary>
		/// Global count on the number of HANDLE handles active at any one time.
		/// </summary>
		internal static int Count
		{
			// Net handles owned, as counted through allocate, accept, update, relinquish and free.
			// It is not synchronised, so treat it as a diagnostic only.
			get { return count; }
		}


		/// <summary>
		/// Global count on the number of locks performed on HANDLE objects.
		/// </summary>
		internal static int LockCount
		{
			get { return lockCount; }
		}
	}
}
