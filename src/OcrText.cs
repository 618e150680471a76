/*
 * Wraps a native OCR text handle and its byte size, obtained by running OCR on a DIB, reading a
 * TIFF IFD, copying from a byte buffer or taking it from a record, and answers queries on it
 * through Trapeze.dll. The text is organised in blocks. The block count, the per-block character
 * counts and the joined plain text are fetched on first use and cached. Character positions in the
 * public range API count one separator position between blocks, matching the space that PlainText
 * inserts. Region text is built from per-block and per-character rectangle calls. Dispose or the
 * finalizer destroys the native handle, once per instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Text;
using MIVITIX_Logging;
using SelvaRen;

namespace SelvaRen {
	public class OcrText: IDisposable {
		private bool _disposed;

		/// <summary>
		/// Native handle, zero in Empty; _ocrSize is its byte size and is passed alongside the
		/// handle to every native query call.
		/// </summary>
		private TrapezeOcrText _ocrText;
		private int _ocrSize;
		/// <summary>
		/// Null until PlainText is first read; after that it holds the joined text of all blocks.
		/// </summary>
		private string _cachedPlainText;

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern bool GetTrapezeTIFFOCRText(TrapezeTiff tiff, int ifdNum,
			ref TrapezeOcrText ocrText, ref int ocrTextSize);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern bool GetTrapezeTIFFOCRTextEx(ref OcrTextRequest request);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern TrapezeOcrText OCRTrapezeDIB(
			IntPtr mustBeNull, IntPtr pDibData, IntPtr pDib,
			OcrFormats format, IntPtr progressProc, int lParam, ref int size);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern TrapezeOcrText OCRTrapezeDIB(
			ref WinRect rect, IntPtr pDibData, IntPtr pDib,
			OcrFormats format, IntPtr progressProc, int lParam, ref int size);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern int GetTrapezeOCRTextCount(TrapezeOcrText ocrText, int ocrTextSize);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern int GetTrapezeOCRTextText(TrapezeOcrText ocrText, int ocrTextSize,
			int blockNum, StringBuilder text, int textSize);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern int GetTrapezeOCRTextRects(TrapezeOcrText ocrText, int ocrTextSize,
			int blockNum, int startCharNum, int charCount, IntPtr rectangles);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern int GetTrapezeOCRTextRects(TrapezeOcrText ocrText, int ocrTextSize,
			int blockNum, int startCharNum, int charCount, ref WinRect rectangles);

		[DllImport("Trapeze.dll", SetLastError=true)]
		private static extern bool DestroyTrapezeOCRText(TrapezeOcrText ocrText);

		/// <summary>
		/// Shared instance with a zero handle and size 0, built by the private parameterless
		/// constructor.
		/// </summary>
		private static readonly OcrText EmptyOcrText = new OcrText();

		public static OcrText Empty {get {return OcrText.EmptyOcrText;}}

		#region Instance-based Constructors

		internal OcrText(TrapezeOcrText ocrText, int ocrSize) {
			_ocrText = ocrText;
			_ocrSize = ocrSize;
		}

		/// <summary>
		/// Runs OCR on the DIB behind the handle; PerformOcr fills _ocrText and _ocrSize.
		/// </summary>
		public OcrText(WinHandle hDib) {
			PerformOcr(hDib, 1);
		}

		/// <summary>
		/// Copies ocrTextSize bytes of source, starting at startIndex, into a newly allocated
		/// handle, whose Relinquish value becomes the native OCR text handle; e.g. startIndex 10
		/// and ocrTextSize 40 copy bytes 10 to 49.
		/// </summary>
		public OcrText(byte[] source, int startIndex, int ocrTextSize) {
			WinHandle hBlob = CopyOcrText(source, startIndex, ocrTextSize);
			_ocrText = new TrapezeOcrText(hBlob.Relinquish());
			_ocrSize = ocrTextSize;
		}

		/// <summary>
		/// The native call writes the handle and size straight into the fields; a false return
		/// raises TrapezeException, and the log calls get a depth one higher than the caller's.
		/// </summary>
		internal OcrText(TrapezeTiff tiff, int ifdNum, int libCallDepth) {
			libCallDepth++;
			Log.Verbose("Trapeze: Retrieving OCR text for IFD " + ifdNum.ToString() + " from TIFF "
				+ tiff.ToString(), libCallDepth);
			if (!GetTrapezeTIFFOCRText(tiff, ifdNum, ref _ocrText, ref _ocrSize))
				throw new TrapezeException("Failed to retrieve OCR text from a TIFF");
			Log.Info("Trapeze: Retrieved OCR text " + _ocrText.ToString() + " successfully ("
				+ _ocrSize.ToString() + " bytes)", libCallDepth);
		}

		/// <summary>
		/// The request carries the flags, TIFF and IFD number; the native call fills its ocrText
		/// and ocrTextSize, which are copied into the fields only after a true return. The timing
		/// stop sits in finally so it is paired with the start even when the call throws.
		/// </summary>
		internal OcrText(TrapezeTiff tiff, int ifdNum, Flags flags, int libCallDepth) {
			libCallDepth++;

			OcrTextRequest request = new OcrTextRequest(flags, tiff, ifdNum);
			Log.Verbose("Trapeze: Retrieving OCR text for IFD " + ifdNum.ToString() + " from TIFF "
				+ tiff.ToString() + " with " + flags, libCallDepth);

			Log.TimingStart("GetTrapezeTIFFOCRTextEx");
			try {
				if (!GetTrapezeTIFFOCRTextEx(ref request))
					throw new TrapezeException("Failed to retrieve OCR text from a TIFF");
			} finally {
				Log.TimingStop("GetTrapezeTIFFOCRTextEx");
			}

			_ocrText = request.ocrText;
			_ocrSize = request.ocrTextSize;
			Log.Info("Trapeze: Retrieved OCR text " + _ocrText.ToString() + " successfully ("
				+ _ocrSize.ToString() + " bytes)", libCallDepth);
		}

		internal OcrText(OcrTextDataRec ocrTextDataRec) {
			_ocrText = ocrTextDataRec.OcrText;
			_ocrSize = ocrTextDataRec.Size;
		}

		internal OcrText(OcrInfoRec ocrInfoRec) {
			_ocrText = ocrInfoRec.OcrText;
			_ocrSize = ocrInfoRec.TextSize;
		}

		private OcrText() {
			_ocrText = new TrapezeOcrText(IntPtr.Zero);
			_ocrSize = 0;
		}
		#endregion Instance-based Constructors


		#region Instance-Based Properties and Methods

		/// <summary>
		/// -1 marks the count as not yet fetched; a real count is never stored as -1 because the
		/// native -1 result throws before caching.
		/// </summary>
		private int _cachedBlockCount = -1;
		
		public int BlockCount {
			get {
				if (_cachedBlockCount == -1) {
					Log.Verbose("Trapeze: Retrieving count of blocks for OCR text " + _ocrText.ToString(), 1);
					Log.TimingStart("GetTrapezeOCRTextCount");
					int count = GetTrapezeOCRTextCount(_ocrText, _ocrSize);
					Log.TimingStop("GetTrapezeOCRTextCount");
					if (count == -1)
						throw new TrapezeException("Failed to get count of OCR text blocks.");
					Log.Info("Trapeze: Retrieved count of OCR text blocks successfully ("
						+ count.ToString() + " blocks).", 1);
					_cachedBlockCount = count;
				}
				return _cachedBlockCount;
			}
		}

		/// <summary>
		/// Reading this triggers the native block count call on first use.
		/// </summary>
		public bool IsEmpty {get {return (BlockCount == 0);}}

		/// <summary>
		/// Gets the text of this page as a sequence of unformatted characters.
		/// </summary>
		/// <exception cref="TrapezeException">The text could not be retrieved.</exception>
		/// <remarks>The text is retrieved upon the first call to this property; subsequently, the text is returned
		/// from an internal cache.</remarks>
		public string PlainText {get {return this.GetPlainText();}}

		/// <summary>
		/// Returns an array of rectangles for the given character range, in sequence.
		/// </summary>
		/// <param name="startCharNum">The index of the first character of interest.</param>
		/// <param name="charCount">The count of characters of interest.</param>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="startCharNum"/> is less than zero.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="charCount"/> plus <paramref name="startCharNum"/> is greater than the count of characters in the OCR text block.</exception>
		/// <exception cref="TrapezeException">The rectangles could not be retrieved.</exception>
		public WinRect[] GetRectangles(int startCharNum, int charCount) {
			// Range indices are positions in PlainText: each block's characters follow the
			// previous block's, with one separator position between blocks that yields no
			// rectangle. The loop keeps curCharNum at the position of the current block's first
			// character. For each block overlapping the range, it asks the private overload for
			// the overlapping part, using indices relative to that block.
			Log.Verbose("Trapeze: Getting OCR rectangles for characters " + startCharNum.ToString()
				+ " to " + (startCharNum + charCount - 1) + " from page", 1);

			List<WinRect> rects = new List<WinRect>();

			int curCharNum = 0;
			for (int blockNum = 0; blockNum < BlockCount; blockNum++) {
				Log.Verbose("Trapeze: Getting OCR rectangles: block " + blockNum.ToString() + " of "
					+ BlockCount.ToString() + " holds characters " + curCharNum.ToString()
					+ " to " + (curCharNum + GetCharCount(blockNum, 1) - 1).ToString(), 1);

				// A block starting after the last wanted position, startCharNum + charCount - 1,
				// ends the loop; later blocks start later still.
				if (curCharNum > startCharNum + charCount - 1) {
					// rest of characters are in later blocks
					Log.Verbose("Trapeze: Getting OCR rectangles: block " + blockNum.ToString()
						+ " is completely past characters sought", 1);
					break;
				}

				if (curCharNum + GetCharCount(blockNum, 1) - 1 < startCharNum) {
					// character is in a later block
					Log.Verbose("Trapeze: Getting OCR rectangles: block " + blockNum.ToString()
						+ " is completely before characters sought", 1);
				} else {
					// block holds some characters sought
					int blockStartChar = Math.Max(0, startCharNum - curCharNum);
					// The third term is how many wanted positions remain from curCharNum on.
					// Example with blocks of 5 and 3 characters, startCharNum 3, charCount 5:
					// block 0 gives blockStartChar 3 and min(5, min(2, 8)) = 2, so characters 3
					// and 4. curCharNum then becomes 6. Block 1 gives blockStartChar 0 and min(5,
					// min(3, 2)) = 2, so positions 6 and 7. Position 5 is the separator and gets
					// no rectangle.
					int desiredCharCount = Math.Min(charCount,
						Math.Min(GetCharCount(blockNum, 1) - blockStartChar,
						charCount - curCharNum + startCharNum));
					Log.Verbose("Trapeze: Getting OCR rectangles for characters " + blockStartChar.ToString()
						+ " to " + (blockStartChar + desiredCharCount - 1).ToString() + " of block "
						+ blockNum.ToString(), 1);
					WinRect[] blockRects = GetRectangles(blockNum, blockStartChar, desiredCharCount);
					rects.AddRange(blockRects);
				}

				// Advances by the block length plus one for the separator, the same space
				// GetPlainText puts between blocks.
				curCharNum += GetCharCount(blockNum, 1) + 1;
			}

			return rects.ToArray();
		}

		/// <summary>
		/// Blocks with no rectangle touching region are skipped before any per-character calls. The
		/// texts of the matching blocks are appended with no separator between them.
		/// </summary>
		public string GetText(WinRect region) {
			Log.Verbose("Trapeze: Getting text for rect '" + region.ToString() + "'", 1);

			StringBuilder sb = new StringBuilder();
			for (int blockNum = 0; blockNum < this.BlockCount; blockNum++) {
				if (RegionTouchesBlock(region, blockNum))
					sb.Append(this.GetText(region, blockNum));
			}

			Log.Verbose("Trapeze: Got OCR text \"" + sb.ToString() + "\" successfully", 1);

			return sb.ToString();
		}

		/// <summary>
		/// Fetches all of the block's rectangles in one call and returns true at the first one that
		/// touches region.
		/// </summary>
		private bool RegionTouchesBlock(WinRect region, int blockNum) {
			int charCount = this.GetCharCount(blockNum, 1);
			WinRect[] rects = this.GetRectangles(blockNum, 0, charCount);
			foreach (WinRect rect in rects)
				if (region.Touches(rect)) return true;
			return false;
		}

		/// <summary>
		/// Makes one native rectangle call per character; IsInRegion may replace the character
		/// before it is appended.
		/// </summary>
		private string GetText(WinRect region, int blockNum) {
			StringBuilder sb = new StringBuilder();
			int charCount = GetCharCount(blockNum, 1);
			string blockText = GetPlainText(blockNum);
			for (int charNum = 0; charNum < charCount; charNum++) {
				char theChar = blockText[charNum];
				if (IsInRegion(region, blockNum, charNum, ref theChar))
					sb.Append(theChar);
			}
			return sb.ToString();
		}

		/// <summary>
		/// A character with no rectangle becomes a space and is always kept. With one rectangle,
		/// the character is kept only if region.Contains that rectangle. More than one rectangle
		/// raises TrapezeException.
		/// </summary>
		private bool IsInRegion(WinRect region, int blockNum, int charNum, ref char theChar) {
			WinRect[] rects = GetRectangles(blockNum, charNum, 1);
			switch (rects.Length) {
				case 0: theChar = ' '; return true;
				case 1: return region.Contains(rects[0]);
				default: throw new TrapezeException(string.Format(
					"Failed to get text for region; {0} rectangles for character {1}",
					rects.Length, charNum));
			}
		}

		public override string ToString() {
			return _ocrText.ToString() + " (" + _ocrSize.ToString() + " bytes)";
		}

		internal TrapezeOcrText TrapezeOcrText {get {return _ocrText;}}

		internal int OcrSize {get {return _ocrSize;}}

		#region Dictionary to Cache Char Count by Block
		
		/// <summary>
		/// Maps a block number to its character count, filled by GetCharCount the first time each
		/// block is asked for.
		/// </summary>
		private readonly Dictionary<int, int> _cachedCharCountByBlockNum = new Dictionary<int, int>(10);

		private int GetCharCount(int blockNum, int libCallDepth) {
			libCallDepth++;

			if (!_cachedCharCountByBlockNum.ContainsKey(blockNum)) {
				Log.Verbose("Trapeze: Retrieving character count for OCR text block "
					+ blockNum.ToString(), libCallDepth);
				Log.TimingStart("GetTrapezeOCRTextText_CharCount");
				// With a null buffer and size 0, the return value is taken as the block's
				// character count; -1 signals failure.
				int count = GetTrapezeOCRTextText(_ocrText, _ocrSize, blockNum, null, 0);
				Log.TimingStop("GetTrapezeOCRTextText_CharCount");
				if (count == -1) {
					// A FileNotFound last error is reported as a block number not below the block
					// count.
					if (TrapezeException.LastTrapezeErrorCode == ErrorCodes.FileNotFound)
						throw new ArgumentOutOfRangeException("blockNum", blockNum, string.Format(
							"Failed to get OCR text count for block {0}; block index must be LESS than the number of blocks",
							blockNum));
					else
						throw new TrapezeException("Failed to get text count from OCR block.");
				}
				Log.Info("Trapeze: Retrieved character count for OCR text block successfully", libCallDepth);
				_cachedCharCountByBlockNum.Add(blockNum, count);
			}

			return _cachedCharCountByBlockNum[blockNum];
		}
		#endregion Dictionary to Cache Char Count by Block

		/// <summary>
		/// Built once and then cached; e.g. blocks "ab", "" and "cd" give "ab  cd", with two spaces
		/// around the empty middle block.
		/// </summary>
		private string GetPlainText() {
			if (_cachedPlainText == null) {
				StringBuilder sb = new StringBuilder(2000);
				for (int i = 0; i < this.BlockCount; i++) {
					string s = GetPlainText(i);
					// The separator goes between blocks, empty ones too, never before the first one.
					if (i > 0)
						sb.Append(' ');
					sb.Append(s);
				}
				_cachedPlainText = sb.ToString();
			}
			return _cachedPlainText;
		}

		private string GetPlainText(int blockNum) {
			int charCount = GetCharCount(blockNum, 1);
			// The capacity is one more than the character count, and that capacity is passed as
			// the buffer size to the native call.
			StringBuilder sb = new StringBuilder(charCount + 1);

			Log.Verbose("Trapeze: Retrieving " + charCount.ToString() + " characters for OCR text block "
				+ blockNum.ToString(), 1);
			Log.TimingStart("GetTrapezeOCRTextText");
			int copiedCharCount = GetTrapezeOCRTextText(_ocrText, _ocrSize, blockNum, sb, sb.Capacity);
			Log.TimingStop("GetTrapezeOCRTextText");
			if (copiedCharCount == -1)
				throw new TrapezeException("Failed to get text from OCR block.");
			Log.Info("Trapeze: Retrieved " + copiedCharCount.ToString()
				+ " OCR text characters successfully", 1);

			return sb.ToString();
		}

		/// <summary>
		/// This first call passes IntPtr.Zero to get only the rectangle count for the range; the
		/// overload below then fetches the rectangles. On failure, the last error code tells apart
		/// a bad block number, a character range outside the block, and other errors.
		/// </summary>
		private WinRect[] GetRectangles(int blockNum, int startCharNum, int charCount) {
			Log.Verbose("Trapeze: Retrieving rectangle count for OCR text block " + blockNum.ToString(), 1);
			Log.TimingStart("GetTrapezeOCRTextRects_RectCount");
			int count = GetTrapezeOCRTextRects(_ocrText, _ocrSize, blockNum, startCharNum, charCount, IntPtr.Zero);
			Log.TimingStop("GetTrapezeOCRTextRects_RectCount");
			if (count == -1)
				switch (TrapezeException.LastTrapezeErrorCode) {
					case ErrorCodes.FileNotFound:
						throw new ArgumentOutOfRangeException("blockNum", blockNum,
							string.Format("Failed to get OCR text rectangle count from block {0}; block index must be LESS than the number of blocks",
							blockNum));
					case ErrorCodes.InvalidParameter:
						throw new ArgumentException(
							string.Format("Failed to get OCR text rectangle count from block {0}; characters {1} to {2} exceeds the block's boundaries",
							blockNum, startCharNum, startCharNum + charCount - 1));
					default:
						throw new TrapezeException("Failed to get rectangle count from OCR text block.");
				}
			return GetRectangles(blockNum, startCharNum, charCount, count);
		}

		/// <summary>
		/// rects[0] is passed by ref, so the native call writes into the array starting at its
		/// first element.
		/// </summary>
		private WinRect[] GetRectangles(int blockNum, int startCharNum, int charCount, int rectangleCount) {
			WinRect[] rects = new WinRect[rectangleCount];

			// Besides saving the calls, this avoids ref rects[0], which would throw
			// IndexOutOfRangeException on an empty array.
			if (rectangleCount == 0) return rects; // no need to make the dll calls

			Log.Verbose("Trapeze: Retrieving " + rectangleCount.ToString() + " rectangles for OCR text block "
				+ blockNum.ToString(), 1);
			Log.TimingStart("GetTrapezeOCRTextRects");
			int rectangleCopied = GetTrapezeOCRTextRects(_ocrText, _ocrSize, blockNum, startCharNum, charCount,
				ref rects[0]);
			Log.TimingStop("GetTrapezeOCRTextRects");
			if (rectangleCopied == -1)
				throw new TrapezeException("Failed to get rectangles from OCR text block.");
			Log.Info("Trapeze: Retrieved OCR text rectangles successfully", 1);

			return rects;
		}

		/// <summary>
		/// The DIB memory stays locked for the OCR call and is unlocked in finally, also when OCR
		/// throws.
		/// </summary>
		private void PerformOcr(WinHandle hDib, int libCallDepth) {
			libCallDepth++;
			IntPtr pDib = hDib.Lock();
			try {
				IntPtr pDibData = Trapeze.GetDibData(pDib, libCallDepth);
				PerformOcr(pDib, pDibData, libCallDepth);
			} finally {
				hDib.Unlock();
			}
		}

		private void PerformOcr(IntPtr pDib, IntPtr pDibData, int libCallDepth) {
			libCallDepth++;
			IntPtr mustBeNull = IntPtr.Zero;
			IntPtr progressProc = IntPtr.Zero;
			Log.Verbose("Trapeze: Performing OCR on DIB " + pDib.ToString(), libCallDepth);
			// Clearing the last error first means a null handle with error 0 afterwards is
			// accepted without an exception; only a null handle together with a new error code
			// throws.
			Trapeze.SetLastTrapezeError(0);
			Log.TimingStart("OCRTrapezeDIB");
			_ocrText = OCRTrapezeDIB(mustBeNull, pDibData, pDib, OcrFormats.OcrText, progressProc, 0, ref _ocrSize);
			Log.TimingStop("OCRTrapezeDIB");
			if (_ocrText.IsNull && Trapeze.GetLastTrapezeErrorCode() != 0)
				throw new TrapezeException("Failed to perform OCR");
			Log.Info("Trapeze: Performed OCR successfully, retrieved " + _ocrSize.ToString() + " bytes",
				libCallDepth);
		}

		/// <summary>
		/// Allocates ocrTextSize bytes; with size 0 the handle is returned without locking or
		/// copying. The copy runs while the handle is locked, and finally unlocks it after the
		/// return value has been taken.
		/// </summary>
		private WinHandle CopyOcrText(byte[] source, int startIndex, int ocrTextSize) {
			WinHandle hBlob = new WinHandle(ocrTextSize, false, "OCR text from buffer", 1);
			if (ocrTextSize == 0) return hBlob;

			IntPtr pBlob = hBlob.Lock();
			try {
				Log.Verbose("Getting " + ocrTextSize.ToString() + " bytes of OCR text from buffer", 1);
				Marshal.Copy(source, startIndex, pBlob, ocrTextSize);
				Log.Verbose("Got OCR text from buffer successfully", 1);
				return hBlob;
			} finally {
				hBlob.Unlock();
			}
		}
		#endregion Instance-Based Properties and Methods

		/// <summary>
		/// Passed by ref to GetTrapezeTIFFOCRTextEx in sequential field order; ocrText and
		/// ocrTextSize are read back after the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct OcrTextRequest {
			private readonly short _size;
			private readonly Flags _flags;
			private readonly TrapezeTiff _tiff;
			private readonly int _ifdNum;
			public readonly TrapezeOcrText ocrText;
			public readonly int ocrTextSize;

			/// <summary>
			/// : this() zero-fills every field first, which C# requires before this can be handed
			/// to Marshal.SizeOf inside a struct constructor; _size then holds the struct's
			/// marshalled byte size.
			/// </summary>
			public OcrTextRequest(Flags flags, TrapezeTiff tiff, int ifdNum): this() {
				_size = (short) Marshal.SizeOf(this);
				_flags = flags;
				_tiff = tiff;
				_ifdNum = ifdNum;
				ocrText = new TrapezeOcrText();
				ocrTextSize = 0;
			}
		}

		/// <summary>
		/// Short-sized flag set carried in the request; ApplyOrientation is its only value.
		/// </summary>
		[Flags]
		internal enum Flags: short {
			ApplyOrientation = 1
		}

		/// <summary>
		/// Byte-sized format argument for OCRTrapezeDIB; PerformOcr passes OcrText.
		/// </summary>
		private enum OcrFormats: byte {
			Text = 0,
			OcrText = 1,
		}

		#region IDisposable Members

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~OcrText() {Dispose(false);}

		/// <summary>
		/// _disposed prevents a second destroy of the same handle. The destroy runs on both the
		/// Dispose and finalizer paths; only the log line depends on disposing.
		/// </summary>
		private void Dispose(bool disposing) {
			if (_disposed) return;
			if (disposing) {
				Log.Verbose("Disposing OCR Text", 1);
			}
			DestroyTrapezeOCRText(_ocrText);
			_disposed = true;
		}
		#endregion IDisposable Members
	}
}
