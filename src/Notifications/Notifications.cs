namespace SelvaRen.Notifications
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>A notification about the change of the current page, from one page to another.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PageNumbersNotification : PluginNotification
	{
		private int oldPageNum;
		private int newPageNum;

		internal int OldPageNum => oldPageNum;
		internal int NewPageNum => newPageNum;
	}

	/// <summary>A notification about a run of pages.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PageRangeNotification : PluginNotification
	{
		private int firstPageNum;
		private int pageCount;

		internal int FirstPageNum => firstPageNum;
		internal int PageCount => pageCount;
	}

	/// <summary>A notification about an annotation, or several (-1).</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationNotification : PluginNotification
	{
		private int annotationNum;

		internal int AnnotationNum => annotationNum;
	}

	/// <summary>The viewer window got the focus.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class SetFocusNotification : PluginNotification
	{
	}

	/// <summary>A document was opened.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class DocumentOpenedNotification : PluginNotification
	{
	}

	/// <summary>The current page changed.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PageChangedNotification : PageNumbersNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>The current page is about to change; 1 cancels the change.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PageChangingNotification : PageNumbersNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			return plugin.Tell(this);
		}
	}

	/// <summary>A save finished, successfully or not.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class SaveCompletedNotification : PluginNotification
	{
		private bool succeeded;

		internal bool Succeeded => succeeded;

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>The document was closed.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class DocumentClosedNotification : PluginNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>Pages were deleted.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PagesDeletedNotification : PageRangeNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>Pages were inserted.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PagesInsertedNotification : PageRangeNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>Pages were moved.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class PagesMovedNotification : PluginNotification
	{
		private int pageCount;

		internal int PageCount => pageCount;

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>The selected rectangle of the image changed.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class ImageSelectionChangedNotification : PluginNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>A command that the host carries out: the about box, help topics, the toolbar menu or a custom command.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class CommandNotification : PluginNotification
	{
		private int commandCode;

		internal int CommandCode => commandCode;

		internal override int Handle(TrapezePlugin plugin)
		{
			switch (commandCode)
			{
				case Command.showAboutBoxCode: plugin.ShowAboutBox(); break;
				case Command.showHelpTopicsCode: plugin.ShowHelpTopics(); break;
				case Command.toolbarMenuCode: plugin.ShowToolbarMenu(); break;
				case Command.customCommand1Code: plugin.ExecuteCustomCommand(1); break;
				case Command.customCommand2Code: plugin.ExecuteCustomCommand(2); break;
				case Command.customCommand3Code: plugin.ExecuteCustomCommand(3); break;
				case Command.customCommand4Code: plugin.ExecuteCustomCommand(4); break;
				case Command.customCommand5Code: plugin.ExecuteCustomCommand(5); break;
				case Command.customCommand6Code: plugin.ExecuteCustomCommand(6); break;
				case Command.customCommand7Code: plugin.ExecuteCustomCommand(7); break;
				case Command.customCommand8Code: plugin.ExecuteCustomCommand(8); break;
				default: LogUnhandled(); break;
			}
			return 0;
		}

		public override string ToString()
		{
			return $@"{base.ToString()}, command {commandCode}";
		}
	}

	/// <summary>A command finished.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class CommandCompleteNotification : PluginNotification
	{
		private int commandCode;
		private bool succeeded;

		internal int CommandCode => commandCode;
		internal bool Succeeded => succeeded;

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>The user asked for a context menu.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class ContextMenuNotification : PluginNotification
	{
		private int mouseX;
		private int mouseY;
		private Pane pane;

		internal int MouseX => mouseX;
		internal int MouseY => mouseY;
		internal Pane Pane => pane;

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>An annotation is about to be dragged; 1 cancels.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationBeginDragNotification : AnnotationNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			return plugin.Tell(this);
		}
	}

	/// <summary>An annotation is about to be edited; 1 cancels.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationEditingNotification : AnnotationNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			return plugin.Tell(this);
		}
	}

	/// <summary>An annotation is about to be resized; 1 cancels.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationSizingNotification : AnnotationNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			return plugin.Tell(this);
		}
	}

	/// <summary>An annotation was created.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationCreatedNotification : AnnotationNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>An annotation, or several (-1), changed.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationChangedNotification : AnnotationNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			return plugin.Tell(this);
		}
	}

	/// <summary>An annotation, or several (-1), is about to be deleted; 1 cancels.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class AnnotationDeletingNotification : AnnotationNotification
	{
		internal override int Handle(TrapezePlugin plugin)
		{
			return plugin.Tell(this);
		}
	}

	/// <summary>
	/// A document that is not a file was retrieved into a file; the handler may cancel opening it, and say
	/// whether the file is deleted afterwards.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class NonFileDocRetrievedNotification : PluginNotification
	{
		internal string docOrigin;
		internal string filePath;
		internal bool isTempFile;
		private bool cancel;
		private bool deleteTempFile;

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this, out cancel, out deleteTempFile);
			return 0;
		}

		internal override void UpdateLParam(IntPtr lParam)
		{
			WriteField(lParam, typeof(NonFileDocRetrievedNotification), nameof(cancel), cancel ? 1 : 0);
			WriteField(lParam, typeof(NonFileDocRetrievedNotification), nameof(deleteTempFile), deleteTempFile ? 1 : 0);
		}
	}

	/// <summary>
	/// The status text is about to change; the handler may replace the text, which is written into the
	/// viewer's buffer (at most its size, with the terminating null).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class StatusTextNotification : PluginNotification
	{
		private int code;
		private int commandCode;
		private IntPtr text;
		private int textSize;

		internal int Code => code;
		internal int CommandCode => commandCode;

		internal string Text
		{
			get { return text == IntPtr.Zero ? null : ReadText(text); }
			set
			{
				if (text == IntPtr.Zero || textSize <= 0) { return; }
				byte[] bytes = GetBytes(value ?? "", textSize);
				Marshal.Copy(bytes, 0, text, bytes.Length);
			}
		}

		protected virtual string ReadText(IntPtr pointer)
		{
			return Marshal.PtrToStringAnsi(pointer);
		}

		/// <summary>
		/// The text with its terminating null, in the encoding of the buffer, cut to fit <paramref name="bufferSize"/> bytes.
		/// </summary>
		protected virtual byte[] GetBytes(string value, int bufferSize)
		{
			return Terminated(Encoding.Default.GetBytes(value), 1, bufferSize);
		}

		protected static byte[] Terminated(byte[] bytes, int nullSize, int bufferSize)
		{
			int length = Math.Max(0, Math.Min(bytes.Length, bufferSize - nullSize));
			length -= length % nullSize;
			var result = new byte[length + nullSize];
			Array.Copy(bytes, result, length);
			return result;
		}

		public override string ToString()
		{
			return $@"{base.ToString()}, status text ""{Text}"" (code {code}, command {commandCode})";
		}

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}
	}

	/// <summary>A status text notification with single-byte text.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class StatusTextNotification_Ansi : StatusTextNotification
	{
	}

	/// <summary>A status text notification with UTF-16 text; its buffer size is in bytes.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class StatusTextNotification_Wide : StatusTextNotification
	{
		protected override string ReadText(IntPtr pointer)
		{
			return Marshal.PtrToStringUni(pointer);
		}

		protected override byte[] GetBytes(string value, int bufferSize)
		{
			return Terminated(Encoding.Unicode.GetBytes(value), 2, bufferSize);
		}
	}

	/// <summary>
	/// Exemption codes are about to be added automatically to an annotation; the handler may change the action.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class ExemptionCodeActionNotification : PluginNotification
	{
		private int annotationNum;
		private int action;

		internal int AnnotationNum => annotationNum;

		internal ExemptionCodeActions Action
		{
			get { return (ExemptionCodeActions)action; }
			set { action = (int)value; }
		}

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this);
			return 0;
		}

		internal override void UpdateLParam(IntPtr lParam)
		{
			WriteField(lParam, typeof(ExemptionCodeActionNotification), nameof(action), action);
		}
	}

	/// <summary>A long operation reports its progress; the handler may cancel it.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class ProgressNotification : PluginNotification
	{
		internal short percentComplete;
		private bool cancel;

		internal override int Handle(TrapezePlugin plugin)
		{
			plugin.Tell(this, out cancel);
			return cancel ? 1 : 0;
		}

		internal override void UpdateLParam(IntPtr lParam)
		{
			WriteField(lParam, typeof(ProgressNotification), nameof(cancel), cancel ? 1 : 0);
		}
	}

	/// <summary>
	/// Fonts that a document being printed uses are missing; the reply chooses what the printing does.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal class FontMissingNotification : PluginNotification
	{
		internal string defaultFont;

		/// <summary>
		/// The names of the missing fonts, each ended by a null, with one more null after the last.
		/// </summary>
		internal IntPtr missingFonts;

		internal static List<string> MakeTrapezeFontList(IntPtr missingFonts)
		{
			var fonts = new List<string>();
			if (missingFonts == IntPtr.Zero) { return fonts; }
			IntPtr pointer = missingFonts;
			while (Marshal.ReadByte(pointer) != 0)
			{
				string font = Marshal.PtrToStringAnsi(pointer);
				fonts.Add(font);
				pointer += Encoding.Default.GetByteCount(font) + 1;
			}
			return fonts;
		}
	}
}
