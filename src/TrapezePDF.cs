namespace SelvaRen
{
	/// <summary>
	/// Corresponds to the REtrapezePdf structure used by Trapeze.
	/// </summary>
	internal struct TrapezePDF
	{
		/// <summary>
		/// Pointer to the TTrapezePDFStruct structure.
		/// </summary>
		private System.IntPtr trapezePDF;


		/// <summary>
		/// True when no underlying PDF object is referenced, whether it was never set or was
		/// removed by Clear.
		/// </summary>
		internal bool IsNull
		{
			get { return trapezePDF == System.IntPtr.Zero; }
		}

		/// <summary>
		/// Clears the TrapezePDF, removing the reference to the underlying object.
		/// </summary>
		internal void Clear()
		{
			// Only the reference is dropped; the underlying object is not freed.
			trapezePDF = System.IntPtr.Zero;
		}

		/// <summary>
		/// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
		/// </returns>
		public override string ToString()
		{
			if (IsNull)
				return "NULL TrapezePDF";
			else
				return string.Format("TrapezePDF ({0})", trapezePDF);
		}
	}
}
