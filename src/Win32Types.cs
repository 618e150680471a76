namespace SelvaRen
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// A rectangle with the layout of the Win32 RECT structure: left and top edges, then right and bottom edges.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct WinRect
	{
		private int left;
		private int top;
		private int right;
		private int bottom;

		/// <summary>
		/// Creates a rectangle from its edges; the right and bottom edges lie just outside it, so a rectangle at
		/// X = 10 with a width of 5 has a right edge of 15.
		/// </summary>
		public WinRect(int left, int top, int right, int bottom)
		{
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}

		public int Left => left;
		public int Top => top;
		public int X => left;
		public int Y => top;
		public int Width => right - left;
		public int Height => bottom - top;

		/// <summary>
		/// True when the rectangle is empty, as (0, 0, 0, 0) is.
		/// </summary>
		public bool HasNoArea => Width <= 0 || Height <= 0;

		/// <summary>
		/// True when this rectangle and <paramref name="other"/> share some area.
		/// </summary>
		public bool Touches(WinRect other)
		{
			return left < other.right && other.left < right && top < other.bottom && other.top < bottom;
		}

		/// <summary>
		/// True when <paramref name="other"/> lies wholly within this rectangle.
		/// </summary>
		public bool Contains(WinRect other)
		{
			return left <= other.left && other.right <= right && top <= other.top && other.bottom <= bottom;
		}

		public override string ToString()
		{
			return $"({left}, {top}) - ({right}, {bottom})";
		}
	}

	/// <summary>
	/// A point with the layout of the Win32 POINT structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct WinPoint
	{
		public int X;
		public int Y;

		public WinPoint(int x, int y)
		{
			X = x;
			Y = y;
		}

		public override string ToString()
		{
			return $"({X}, {Y})";
		}
	}

	/// <summary>
	/// A date and time with the layout of the Win32 SYSTEMTIME structure.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SystemTime
	{
		private ushort year;
		private ushort month;
		private ushort dayOfWeek;
		private ushort day;
		private ushort hour;
		private ushort minute;
		private ushort second;
		private ushort milliseconds;

		internal SystemTime(DateTime dateTime)
		{
			year = (ushort)dateTime.Year;
			month = (ushort)dateTime.Month;
			dayOfWeek = (ushort)dateTime.DayOfWeek;
			day = (ushort)dateTime.Day;
			hour = (ushort)dateTime.Hour;
			minute = (ushort)dateTime.Minute;
			second = (ushort)dateTime.Second;
			milliseconds = (ushort)dateTime.Millisecond;
		}

		internal DateTime GetDateTime(DateTimeKind kind)
		{
			return new DateTime(year, month, day, hour, minute, second, milliseconds, kind);
		}
	}

	/// <summary>
	/// Locks a <see cref="WinHandle"/> for the life of a <c>using</c> block and unlocks it on Dispose.
	/// </summary>
	internal sealed class WinLock : IDisposable
	{
		private WinHandle _handle;

		/// <summary>
		/// The locked pointer to the handle's memory.
		/// </summary>
		internal IntPtr IntPtr { get; }

		internal WinLock(WinHandle handle)
		{
			_handle = handle;
			IntPtr = _handle.Lock();
		}

		public void Dispose()
		{
			_handle.Unlock();
		}
	}

	/// <summary>
	/// An open Trapeze TIFF file.
	/// </summary>
	internal struct TrapezeTiff
	{
		private IntPtr trapezeTiff;

		internal bool IsNull => trapezeTiff == IntPtr.Zero;

		public override string ToString()
		{
			return IsNull ? "NULL TrapezeTiff" : string.Format("TrapezeTiff ({0})", trapezeTiff);
		}
	}
}
