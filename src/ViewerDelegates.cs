using System;
using System.Windows.Forms;

namespace SelvaRen
{	
	/// <summary>
	/// Signature of delegate called before context menu shown.
	/// </summary>
	public delegate void ContextMenuHandler(object sender, ContextMenuEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a JobSeparatorScanned event.
	/// </summary>
	public delegate void JobSeparatorScannedHandler(object sender, JobSeparatorScannedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a NonFileDocRetrieved event.
	/// </summary>
	public delegate void NonFileDocRetrievedHandler(object sender, NonFileDocRetrievedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a PageChanged event.
	/// </summary>
	public delegate void PageChangedHandler(object sender, PageChangedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called before a PageChanging event.
	/// </summary>
	public delegate void PageChangingHandler(object sender, PageChangingEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a PageScanned event.
	/// </summary>
	public delegate void PageScannedHandler(object sender, PageScannedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a PagesDeleted event.
	/// </summary>
	public delegate void PagesDeletedHandler(object sender, PagesDeletedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a PagesMoved event.
	/// </summary>
	public delegate void PagesMovedHandler(object sender, PagesMovedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a PagesInserted event.
	/// </summary>
	public delegate void PagesInsertedHandler(object sender, PagesInsertedEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called when the selected image is changed.
	/// </summary>
	public delegate void ImageSelectionChangedHandler(object sender, EventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called while a pane is updating its status.
	/// </summary>
	public delegate void ProgressHandler(object sender, ProgressEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called after a toolbar button is pressed.
	/// </summary>
	public delegate void ToolbarMenuHandler(object sender, ToolbarMenuEventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called when the current document is closed.
	/// </summary>
	public delegate void DocumentClosedHandler(object sender, EventArgs eventArgs);

	/// <summary>
	/// Signature of delegate called when SelvaRen UI is about to update its status bar text.
	/// </summary>
	public delegate void StatusTextChangingHandler(object sender, StatusTextChangingEventArgs e);
}
