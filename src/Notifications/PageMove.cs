namespace SelvaRen.Notifications
{
	/// <summary>
	/// Describes the move of one page.
	/// </summary>
	public struct PageMove
	{
		/// <summary>
		/// The page number before the move.
		/// </summary>
		public readonly int SourcePageNum;

		/// <summary>
		/// The page number after the move.
		/// </summary>
		public readonly int DestPageNum;
	}
}
