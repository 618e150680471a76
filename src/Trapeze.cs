using System.Drawing.Drawing2D;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using SelvaRen.Annotations;
using SelvaRen.Bookmarks;
using SelvaRen.Notifications;
using MIVITIX_Logging;
using System.Drawing.Imaging;

namespace SelvaRen
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// The Trapeze library: its licence, logging, and the services that work on bitmaps and annotation sets
	/// without a viewer window.
	/// </summary>
	public class Trapeze
	{
		#region DllImports

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool FindTrapezeBarcodes(IntPtr pDibData, IntPtr pDib, ref BarcodeFindInfo info);

		[DllImport("Trapeze.dll", SetLastError = true)]
		internal static extern bool DestroyTrapezeBarcodes(IntPtr foundBarcodes);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern int GetTrapezeAnnotationGroupCount(TrapezeAnnotations annotations, int size);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern int GetTrapezeAnnotationGroups(TrapezeAnnotations annotations, int size, int annotationNum, [Out] byte[] buffer, int bufferSize);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool SetTrapezeAnnotationGroups(ref TrapezeAnnotations annotations, ref int size, int annotationNum, int groupCount, byte[] groupNames);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern int InsertTrapezeAnnotation(ref TrapezeAnnotations annotations, ref int size, int typeCode, ref RectangleAnnotationInfo info);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern int InsertTrapezeAnnotation(ref TrapezeAnnotations annotations, ref int size, int typeCode, ref PictureAnnotationInfo info);

		[DllImport("Trapeze.dll", SetLastError = true)]
		private static extern bool ShowTrapezeAnnotations(TrapezeAnnotations annotations, int size, bool show, string group);

		#endregion

		#region Barcode types

		/// <summary>
		/// What to look for when finding barcodes: the orientations and the symbologies.
		/// </summary>
		[Flags]
		internal enum BarcodeFindFlags
		{
			Find0 = 0x0001,
			Find90 = 0x0002,
			Find180 = 0x0004,
			Find270 = 0x0008,
			Code39 = 0x0010,
			ExtendedCode39 = 0x0020,
			Code39Checksum = 0x0040,
			Interleaved2Of5 = 0x0080,
			Interleaved2Of5Checksum = 0x0100,
			UPCA = 0x0200,
			UPCE = 0x0400,
			EAN8 = 0x0800,
			EAN13 = 0x1000,
			Code128 = 0x2000,
			Codabar = 0x4000
		}

		/// <summary>
		/// A request to find barcodes on a page or a bitmap, in a rectangle or (when the rectangle has no area)
		/// the whole image; Trapeze fills in the barcodes found.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct BarcodeFindInfo
		{
			private int size;
			private BarcodeFindFlags flags;
			private int pageNum;
			private WinRect rect;
			private IntPtr foundBarcodes;

			internal BarcodeFindInfo(BarcodeFindFlags flags)
			{
				size = Marshal.SizeOf(typeof(BarcodeFindInfo));
				this.flags = flags;
				pageNum = 0;
				rect = new WinRect();
				foundBarcodes = IntPtr.Zero;
			}

			internal int PageNum { get { return pageNum; } set { pageNum = value; } }

			internal WinRect Rect { get { return rect; } set { rect = value; } }

			/// <summary>
			/// The barcodes found: a count followed by a pointer to that many text pointers.
			/// </summary>
			internal IntPtr FoundBarcodes => foundBarcodes;

			public override string ToString()
			{
				return $@"barcodes {flags} on page {pageNum} in {rect}";
			}
		}

		/// <summary>
		/// The barcodes found, as Trapeze lays them out.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct TrapezeBarcodes
		{
			internal int count;
			internal IntPtr texts;
		}

		/// <summary>
		/// Every orientation and every symbology.
		/// </summary>
		internal const BarcodeFindFlags AllBarcodes =
			BarcodeFindFlags.Find0 | BarcodeFindFlags.Find90 | BarcodeFindFlags.Find180 | BarcodeFindFlags.Find270 |
			BarcodeFindFlags.Code39 | BarcodeFindFlags.ExtendedCode39 | BarcodeFindFlags.Code39Checksum |
			BarcodeFindFlags.Interleaved2Of5 | BarcodeFindFlags.Interleaved2Of5Checksum | BarcodeFindFlags.UPCA |
			BarcodeFindFlags.UPCE | BarcodeFindFlags.EAN8 | BarcodeFindFlags.EAN13 | BarcodeFindFlags.Code128 |
			BarcodeFindFlags.Codabar;

		#endregion

		private readonly string _productName;

		/// <summary>
		/// Creates the Trapeze library object. The licence must already have been set.
		/// </summary>
		/// <param name="licenceCustomer">The name key of the licensed customer.</param>
		/// <param name="licenceLocation">The name of the licensed location.</param>
		/// <param name="licenceKey">The key code of the customer-location licence, or null.</param>
		/// <param name="productName">The name of the product using the library.</param>
		public Trapeze(string licenceCustomer, string licenceLocation, string licenceKey, string productName)
		{
			_productName = productName;
			Log.Info($@"Trapeze: Library ready for {productName}");
		}

		/// <summary>
		/// Turns logging off.
		/// </summary>
		internal void DisableLogging(int libCallDepth)
		{
			Log.Info($@"Trapeze: Logging disabled for {_productName}", ++libCallDepth);
			Log.Enabled = false;
		}

		#region Errors

		/// <summary>
		/// The error code set by the most recent Trapeze call on this thread.
		/// </summary>
		internal static int GetLastTrapezeErrorCode()
		{
			return TrapezeException.LastTrapezeErrorCode;
		}

		internal static void SetLastTrapezeError(int errorCode)
		{
			TrapezeException.LastTrapezeErrorCode = errorCode;
		}

		#endregion

		#region Bitmaps

		/// <summary>
		/// Gets the pointer to the pixels of a locked packed device-independent bitmap: they follow its header
		/// and its colour table.
		/// </summary>
		internal static IntPtr GetDibData(IntPtr pDib, int libCallDepth)
		{
			const int BitFields = 3;
			int headerSize = Marshal.ReadInt32(pDib, 0);
			short bitCount = Marshal.ReadInt16(pDib, 14);
			int compression = Marshal.ReadInt32(pDib, 16);
			int coloursUsed = Marshal.ReadInt32(pDib, 32);
			int colourCount = coloursUsed != 0 ? coloursUsed : (bitCount <= 8 ? 1 << bitCount : 0);
			int offset = headerSize + 4 * colourCount + (compression == BitFields && headerSize == 40 ? 12 : 0);
			Log.Verbose($@"Trapeze: DIB {pDib} has {bitCount} bits per pixel, pixels at offset {offset}", ++libCallDepth);
			return pDib + offset;
		}

		/// <summary>
		/// Finds the nearest fraction to <paramref name="value"/> whose numerator and denominator fit in an int,
		/// by continued fractions.
		/// </summary>
		internal static void ToRational(double value, out int numerator, out int denominator)
		{
			long h0 = 0, h1 = 1, k0 = 1, k1 = 0;
			double x = value;
			for (int i = 0; i < 32; i++)
			{
				double whole = Math.Floor(x);
				long h2 = (long)whole * h1 + h0;
				long k2 = (long)whole * k1 + k0;
				if (Math.Abs(h2) > int.MaxValue || k2 > int.MaxValue) { break; }
				h0 = h1; h1 = h2; k0 = k1; k1 = k2;
				double fraction = x - whole;
				if (fraction < 1e-9 || Math.Abs(value - (double)h1 / k1) < 1e-12 * Math.Abs(value)) { break; }
				x = 1 / fraction;
			}
			numerator = (int)h1;
			denominator = (int)k1;
		}

		#endregion

		#region Barcodes

		/// <summary>
		/// Finds the barcodes in a device-independent bitmap, in <paramref name="rect"/> or, when it has no area,
		/// in the whole bitmap.
		/// </summary>
		internal static ICollection<Barcode> GetBarcodes(WinHandle hDib, WinRect rect, int libCallDepth)
		{
			libCallDepth++;
			Log.Verbose($@"Trapeze: Finding barcodes in DIB {hDib}", libCallDepth);
			var info = new BarcodeFindInfo(AllBarcodes) { Rect = rect };
			using (var dibLock = new WinLock(hDib))
			{
				if (!FindTrapezeBarcodes(GetDibData(dibLock.IntPtr, libCallDepth), dibLock.IntPtr, ref info))
					{ throw new TrapezeException(@"Failed to find barcodes"); }
			}
			try
			{
				ICollection<Barcode> barcodes = GetBarcodesFromTpzBarcodes(info.FoundBarcodes);
				Log.Info($@"Trapeze: Found {barcodes.Count} barcodes", libCallDepth);
				return barcodes;
			}
			finally
			{
				DestroyTrapezeBarcodes(info.FoundBarcodes);
			}
		}

		/// <summary>
		/// Makes the barcodes that Trapeze found into <see cref="Barcode"/>s.
		/// </summary>
		internal static ICollection<Barcode> GetBarcodesFromTpzBarcodes(IntPtr foundBarcodes)
		{
			var barcodes = new List<Barcode>();
			if (foundBarcodes == IntPtr.Zero) { return barcodes; }
			var found = (TrapezeBarcodes)Marshal.PtrToStructure(foundBarcodes, typeof(TrapezeBarcodes));
			for (int i = 0; i < found.count; i++)
			{
				barcodes.Add(new Barcode(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(found.texts, i * IntPtr.Size))));
			}
			return barcodes;
		}

		/// <summary>
		/// A job separator sheet is a page that carries a barcode.
		/// </summary>
		internal bool IsJobSeparator(WinHandle hDib)
		{
			return GetBarcodes(hDib, new WinRect(), 1).Count > 0;
		}

		/// <summary>
		/// The text of the first barcode on a job separator sheet, or null if it has none.
		/// </summary>
		internal string GetJobSeparatorBarcodeText(WinHandle hDib)
		{
			return GetBarcodes(hDib, new WinRect(), 1).FirstOrDefault()?.Text;
		}

		#endregion

		#region Page annotations

		internal static int GetAnnotationGroupCount(PageAnnotations annotations, int libCallDepth)
		{
			libCallDepth++;
			if (annotations.IsEmpty) { return 0; }
			int count = GetTrapezeAnnotationGroupCount(annotations.trapezeAnnotations, annotations.size);
			if (count == -1)
				{ throw new TrapezeException(@"Failed to count annotation groups"); }
			Log.Verbose($@"PageAnnotations: Counted {count} groups", libCallDepth);
			return count;
		}

		/// <summary>
		/// Gets the groups of one annotation, or of the whole set for annotation -1. Trapeze gives the names
		/// each ended by a null; asked with no buffer it gives the size needed.
		/// </summary>
		internal static List<string> GetAnnotationGroups(PageAnnotations annotations, int annotationNum, int libCallDepth)
		{
			libCallDepth++;
			var groups = new List<string>();
			if (annotations.IsEmpty) { return groups; }
			int bufferSize = GetTrapezeAnnotationGroups(annotations.trapezeAnnotations, annotations.size, annotationNum, null, 0);
			if (bufferSize == -1)
				{ throw new TrapezeException($@"Failed to get groups of annotation {annotationNum}"); }
			var buffer = new byte[bufferSize];
			if (GetTrapezeAnnotationGroups(annotations.trapezeAnnotations, annotations.size, annotationNum, buffer, bufferSize) == -1)
				{ throw new TrapezeException($@"Failed to get groups of annotation {annotationNum}"); }
			groups.AddRange(Encoding.Default.GetString(buffer).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
			Log.Verbose($@"PageAnnotations: Got {groups.Count} groups of annotation {annotationNum}", libCallDepth);
			return groups;
		}

		internal static void SetAnnotationGroups(PageAnnotations annotations, int annotationNum, List<string> groups, int libCallDepth)
		{
			libCallDepth++;
			byte[] groupNames = Encoding.Default.GetBytes(string.Join("\0", groups) + "\0");
			if (!SetTrapezeAnnotationGroups(ref annotations.trapezeAnnotations, ref annotations.size, annotationNum, groups.Count, groupNames))
				{ throw new TrapezeException($@"Failed to set groups of annotation {annotationNum}"); }
			Log.Verbose($@"PageAnnotations: Set {groups.Count} groups of annotation {annotationNum}", libCallDepth);
		}

		internal static int AddAnnotation(PageAnnotations annotations, RR_RectangleAnnotation annotation, int libCallDepth)
		{
			libCallDepth++;
			int annotationNum = InsertTrapezeAnnotation(ref annotations.trapezeAnnotations, ref annotations.size, annotation.TypeCode, ref annotation.annotationInfo);
			return Added(annotation, annotationNum, libCallDepth);
		}

		internal static int AddAnnotation(PageAnnotations annotations, RR_PictureAnnotation annotation, int libCallDepth)
		{
			libCallDepth++;
			int annotationNum = InsertTrapezeAnnotation(ref annotations.trapezeAnnotations, ref annotations.size, annotation.TypeCode, ref annotation.annotationInfo);
			return Added(annotation, annotationNum, libCallDepth);
		}

		private static int Added(RR_Annotation annotation, int annotationNum, int libCallDepth)
		{
			if (annotationNum == -1)
				{ throw new TrapezeException($@"Failed to add annotation {annotation}"); }
			Log.Verbose($@"PageAnnotations: Added annotation {annotationNum}", libCallDepth);
			return annotationNum;
		}

		internal static void ShowAnnotations(PageAnnotations annotations, bool show, int libCallDepth)
		{
			ShowAnnotationGroup(annotations, show, null, libCallDepth);
		}

		/// <summary>
		/// Shows or hides the annotations of a group, or all of them when <paramref name="group"/> is null.
		/// </summary>
		internal static void ShowAnnotationGroup(PageAnnotations annotations, bool show, string group, int libCallDepth)
		{
			libCallDepth++;
			if (!ShowTrapezeAnnotations(annotations.trapezeAnnotations, annotations.size, show, group))
				{ throw new TrapezeException($@"Failed to {(show ? "show" : "hide")} annotations {group}"); }
			Log.Verbose($@"PageAnnotations: {(show ? "Showed" : "Hid")} annotations {group}", libCallDepth);
		}

		#endregion
	}
}
