using System;
using SelvaRen.Notifications;

namespace SelvaRen {
	/// <summary>
	/// When a <see cref="Trapeze"/> operation has a "percent complete" indicator, and a <see cref="TrapezeProgress"/>
	/// event handler is called, details about the progress are supplied to the handler in a
	/// <see cref="ProgressEventArgs"/> object.
	/// </summary>
	public class ProgressEventArgs: EventArgs {
		private readonly bool progressKnown;
		private readonly int percentComplete;
		private bool cancel;

		/// <summary>
		/// A progress notification's percentage is read as any other, so above 100 it is unknown.
		/// </summary>
		internal ProgressEventArgs(ProgressNotification notification): this(notification.percentComplete) {
		}

		internal ProgressEventArgs(short percentComplete): this((int) percentComplete) {
			// A value above 100 means progress is unknown, and PercentComplete then reports 0. For
			// example, 101 is unknown and 100 is known.
			this.progressKnown = (percentComplete <= 100);
		}

		private ProgressEventArgs(int percentComplete) {
			this.cancel = false;
			this.percentComplete = percentComplete;
		}

		/// <summary>
		/// Returns true when <see cref="percentComplete"/> is valid.
		/// </summary>
		public bool ProgressKnown {get {return progressKnown;}}

		/// <summary>
		/// A 0-100 number indicating the percent complete of a <see cref="Trapeze"/> operation.
		/// If <see cref="ProgressKnown"/> is false, then this value is invalid.
		/// </summary>
		public int PercentComplete {
			get {
				if (!progressKnown)
					return 0;
				return percentComplete;
			}
		}

		/// <summary>
		/// Cancel the operation whose notification triggered this event.
		/// </summary>
		/// <remarks>
		/// Once called, there is no way to revert back to "no cancel" unless the event handler is
		/// called again, and the <see cref="CancelOperation"/> method is not called again.
		/// </remarks>
		public void CancelOperation() {
			this.cancel = true;
		}

		/// <summary>
		/// A pretty string indicating if progress is known, and what is the value.
		/// </summary>
		/// <returns>A readable string.</returns>
		public override string ToString() {
			if (progressKnown)
				return string.Format("Operation is {0}% complete", percentComplete);
			else
				return "Operation progress is unknown";
		}

		internal bool Cancel {
			get {return this.cancel;}
		}

	}

	/// <summary>
	/// When a <see cref="Trapeze"/> operation invokes a <see cref="StatusTextChanging"/> event handler,
	/// all relevant information about the text that's changing is described in a <see cref="StatusTextChangingEventArgs"/>
	/// object.
	/// </summary>
	public class StatusTextChangingEventArgs: EventArgs {
		private StatusTextNotification notification;

		internal StatusTextChangingEventArgs(StatusTextNotification notification) {
			this.notification = notification;
		}

		/// <summary>
		/// The text to which the control is about to change.
		/// </summary>
		public string Text {
			get {return notification.Text;}
			// The setter writes through to the notification, so a handler can replace the text
			// about to be shown.
			set {notification.Text = value;}
		}

		/// <summary>
		/// Returns the value of the related <see cref="Trapeze.Code"/> constant.
		/// </summary>
		public int NotificationCode {get {return notification.Code;}}

		/// <summary>
		/// Returns the value of the related <see cref="Trapeze.Ccmd"/> constant.
		/// </summary>
		public int CommandCode {get {return notification.CommandCode;}}

		/// <summary>
		/// A pretty string indicating the underlying event code and command code.
		/// </summary>
		/// <returns>A readable string.</returns>
		public override string ToString() {
			return string.Format("Event: {0}", notification.ToString());
		}

	}
}
