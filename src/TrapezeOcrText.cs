using System;

namespace SelvaRen {
	/// <summary>
	/// The OCR_TEXT handle to a blob of OCR data. Allocated by
	/// <see cref="OcrText.OcrText(WinHandle)"/>, freed by <see cref="OcrText.Dispose"/>; passed to other C-calls
	/// as if it isn't a pointer.
	/// </summary>
	internal struct TrapezeOcrText {
		/// <summary>
		/// This is a native handle, passed by value to library calls. Zero means no text.
		/// </summary>
		private readonly IntPtr hOcrText;

		public TrapezeOcrText(IntPtr hOcrText) {this.hOcrText = hOcrText;}

		public bool IsNull {get {return hOcrText == IntPtr.Zero;}}

		public override string ToString() {return "OCR text " + hOcrText.ToString();}
	}
}
