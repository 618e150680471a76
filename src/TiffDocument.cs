namespace SelvaRen
{
	using System;
	using System.Runtime.InteropServices;
	using MIVITIX_Logging;

	/// <summary>
	/// A TIFF document opened with Trapeze.
	/// </summary>
	public class TiffDocument : IDisposable
	{
		#region DllImports

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern TrapezeTiff OpenTrapezeTIFF(string filePath, GenericRights access);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool CloseTrapezeTIFF(TrapezeTiff tiff);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern IntPtr GetTrapezeTIFFDib(TrapezeTiff tiff, int ifdNum, int flags);

		#endregion

		/// <summary>
		/// Flags of <c>GetTrapezeTIFFDib</c>.
		/// </summary>
		private const int DibFlagApplyOrientation = 1;
		private const int DibFlagWithoutAnnotations = 2;

		/// <summary>
		/// The unit of a resolution, as TIFF's ResolutionUnit tag gives it.
		/// </summary>
		public enum Units : short
		{
			/// <summary>No unit.</summary>
			None = 1,
			/// <summary>Per inch.</summary>
			Inch = 2,
			/// <summary>Per centimetre.</summary>
			Centimetre = 3,
			/// <summary>Dots per inch, the same as <see cref="Inch"/>.</summary>
			DotsPerInch = Inch
		}

		/// <summary>
		/// A horizontal and a vertical resolution (or scale), each a fraction, in a unit.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ResolutionScale
		{
			public readonly int xNumerator;
			public readonly int xDenominator;
			public readonly int yNumerator;
			public readonly int yDenominator;
			public readonly Units unit;

			public ResolutionScale(int xNumerator, int xDenominator, int yNumerator, int yDenominator, Units unit)
			{
				this.xNumerator = xNumerator;
				this.xDenominator = xDenominator;
				this.yNumerator = yNumerator;
				this.yDenominator = yDenominator;
				this.unit = unit;
			}

			public override string ToString()
			{
				return $"{xNumerator}/{xDenominator} x {yNumerator}/{yDenominator} per {unit}";
			}
		}

		private TrapezeTiff _tiff;
		private readonly string _filePath;

		private TiffDocument(TrapezeTiff tiff, string filePath)
		{
			_tiff = tiff;
			_filePath = filePath;
		}

		~TiffDocument()
		{
			Close();
		}

		/// <summary>
		/// Opens an existing TIFF file.
		/// </summary>
		/// <param name="filePath">The path of the file.</param>
		/// <param name="writable">True to open it for reading and writing, false for reading only.</param>
		/// <exception cref="TrapezeException">Thrown if the file cannot be opened.</exception>
		public static TiffDocument OpenExisting(string filePath, bool writable)
		{
			Log.Verbose($@"Trapeze: Opening TIFF {filePath}", 1);
			GenericRights rights = writable ? GenericRights.ReadWrite : GenericRights.Read | GenericRights.ShareRead;
			TrapezeTiff tiff = OpenTrapezeTIFF(filePath, rights);
			if (tiff.IsNull)
				{ throw new TrapezeException($@"Failed to open TIFF {filePath}"); }
			Log.Info($@"Trapeze: Opened TIFF {filePath} as {tiff}", 1);
			return new TiffDocument(tiff, filePath);
		}

		/// <summary>
		/// Gets the first page of the document as a device-independent bitmap, without its annotations.
		/// </summary>
		/// <param name="libCallDepth">The number of layers of Trapeze-calling methods currently executing.</param>
		/// <param name="applyOrientation">True to turn the page as its orientation says.</param>
		internal WinHandle GetDibWithoutAnnotations(int libCallDepth, bool applyOrientation)
		{
			libCallDepth++;
			Log.Verbose($@"Trapeze: Getting DIB of {_filePath} without annotations", libCallDepth);
			int flags = DibFlagWithoutAnnotations | (applyOrientation ? DibFlagApplyOrientation : 0);
			IntPtr hDib = GetTrapezeTIFFDib(_tiff, 0, flags);
			if (hDib == IntPtr.Zero)
				{ throw new TrapezeException($@"Failed to get DIB of {_filePath}"); }
			Log.Info($@"Trapeze: Got DIB of {_filePath}", libCallDepth);
			return new WinHandle(hDib);
		}

		/// <summary>
		/// Converts a resolution to another unit; one with no unit, or asked for no unit, is not converted.
		/// </summary>
		public static ResolutionScale ConvertUnits(ResolutionScale resolution, Units unit)
		{
			const int CentimetresPer100Inches = 254;
			if (resolution.unit == unit || resolution.unit == Units.None || unit == Units.None) { return resolution; }
			// Per inch is 2.54 times per centimetre.
			long multiplier = unit == Units.Inch ? CentimetresPer100Inches : 100;
			long divisor = unit == Units.Inch ? 100 : CentimetresPer100Inches;
			int xNumerator, xDenominator, yNumerator, yDenominator;
			Reduce(resolution.xNumerator * multiplier, resolution.xDenominator * divisor, out xNumerator, out xDenominator);
			Reduce(resolution.yNumerator * multiplier, resolution.yDenominator * divisor, out yNumerator, out yDenominator);
			return new ResolutionScale(xNumerator, xDenominator, yNumerator, yDenominator, unit);
		}

		private static void Reduce(long numerator, long denominator, out int reducedNumerator, out int reducedDenominator)
		{
			long a = Math.Abs(numerator), b = Math.Abs(denominator);
			while (b != 0) { long t = a % b; a = b; b = t; }
			if (a == 0) { a = 1; }
			reducedNumerator = (int)(numerator / a);
			reducedDenominator = (int)(denominator / a);
		}

		/// <summary>
		/// The width of a device-independent bitmap in pixels.
		/// </summary>
		public static int GetDibWidth(WinHandle hDib)
		{
			using (var dibLock = new WinLock(hDib)) { return Marshal.ReadInt32(dibLock.IntPtr, 4); }
		}

		/// <summary>
		/// The height of a device-independent bitmap in pixels.
		/// </summary>
		public static int GetDibHeight(WinHandle hDib)
		{
			using (var dibLock = new WinLock(hDib)) { return Math.Abs(Marshal.ReadInt32(dibLock.IntPtr, 8)); }
		}

		public void Dispose()
		{
			Close();
			GC.SuppressFinalize(this);
		}

		private void Close()
		{
			if (_tiff.IsNull) { return; }
			if (!CloseTrapezeTIFF(_tiff))
				{ Log.Warning($@"Trapeze: Failed to close {_tiff}. {TrapezeException.GetLastTrapezeErrorMessage()}", 1); }
			_tiff = new TrapezeTiff();
		}
	}
}
