/*
 * Sequential-layout record built from a page number and optional flags, later read by an OcrText
 * constructor for its OcrText and TextSize; this() zeroes every field so Size can take the
 * marshalled byte size.
 */
using System;
using System.Runtime.InteropServices;

namespace SelvaRen {
	/// <summary>
	/// Mirrors TrapezeAPI.h struct OCRInfo.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct OcrInfoRec {
		internal readonly short Size;
		internal readonly OcrFlags Flags;
		internal readonly OcrFormats Format;
		internal readonly int PageNum;
		internal readonly WinPointer Rect;
		internal readonly TrapezeOcrText OcrText;
		internal readonly int TextSize;

		internal OcrInfoRec(int pageNum): this(pageNum, new OcrFlags()) {}
		internal OcrInfoRec(int pageNum, OcrFlags flags): this() {
			this.Size = (short) Marshal.SizeOf(this);
			this.Flags = flags;
			this.Format = OcrFormats.Blob;
			this.PageNum = pageNum;
		}
	}
}
