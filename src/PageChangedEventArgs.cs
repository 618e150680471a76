using System;
using SelvaRen.Notifications;

namespace SelvaRen
{
	/// <summary>
	/// Contains details of a PageChanged notification.
	/// </summary>
	/// <seealso cref="WinUserControl.PageChanged"/>
	public class PageChangedEventArgs : EventArgs
	{
		PageChangedNotification notification;

		internal PageChangedEventArgs(PageChangedNotification notification)
		{
			// Values come from this notification, so they change only if it changes.
			this.notification = notification;
		}


		/// <summary>
		/// The page number of the old PageID.
		/// </summary>
		public int oldPageNum
		{
			// The value is read from the notification on every access and is not copied here.
			get { return notification.OldPageNum; }
		}


		/// <summary>
		/// The page number of the new PageID.
		/// </summary>
		public int newPageNum
		{
			get { return notification.NewPageNum; }
		}
	} // Notification event class.
}
