/*
 * Names each viewer property together with the integer code that identifies it and the kind of
 * value it holds. PropertyDescriptor keeps the name and the code. Each sealed subclass adds no
 * data except IntProperty, which also holds the value read back when there is nothing to read, so
 * the subclass type alone carries the value kind. TrapezeProperty is a static table of shared,
 * read-only descriptors built by its static field initialisers. Codes 1 to 66 each appear exactly
 * once, plus 171, so a new entry needs a code that no other entry uses.
 */
namespace SelvaRen.TrapezeProperties
{
	/// <summary>
	/// Describes a property of the viewer: its name and the code that the viewer knows it by. The kind of
	/// value it holds is told by the type of the descriptor, which chooses the <c>Get</c> and <c>Set</c>
	/// overloads of <see cref="TrapezePlugin"/>.
	/// </summary>
	internal abstract class PropertyDescriptor
	{
		/// <summary>
		/// The name of the property.
		/// </summary>
		internal string Name { get; }

		/// <summary>
		/// The code of the property, sent as the wParam of the GetProperty and SetProperty messages.
		/// </summary>
		internal int Code { get; }

		/// <summary>
		/// Protected, so descriptors can only be built through the subclasses. Neither argument is
		/// checked, so a null name or a code already used by another descriptor is stored as given.
		/// </summary>
		protected PropertyDescriptor(string name, int code)
		{
			Name = name;
			Code = code;
		}

		public override string ToString()
		{
			// Shows both parts of the descriptor. For example, PageCount gives "PageCount (36)".
			return $"{Name} ({Code})";
		}
	}

	/// <summary>A property holding a BOOL.</summary>
	internal sealed class BoolProperty : PropertyDescriptor
	{
		internal BoolProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a string.</summary>
	internal sealed class StringProperty : PropertyDescriptor
	{
		internal StringProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a 32-bit integer.</summary>
	internal sealed class IntProperty : PropertyDescriptor
	{
		/// <summary>
		/// The value read when the property is not found or no document is open.
		/// </summary>
		internal int DefaultValue { get; }

		/// <summary>
		/// The default is fixed for each descriptor when it is built. In the table below it is -1
		/// for DocumentSaveType, DocumentTypeOfOpenFile and LastAddedAnnotationNum, and 0 for every
		/// other integer property.
		/// </summary>
		internal IntProperty(string name, int code, int defaultValue) : base(name, code)
		{
			DefaultValue = defaultValue;
		}
	}

	/// <summary>A property holding a <see cref="TrapezeColour"/>.</summary>
	internal sealed class ColourProperty : PropertyDescriptor
	{
		internal ColourProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a list of annotation group names.</summary>
	internal sealed class GroupsProperty : PropertyDescriptor
	{
		internal GroupsProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a <see cref="WinRect"/>.</summary>
	internal sealed class RectProperty : PropertyDescriptor
	{
		internal RectProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a <see cref="WinPoint"/>.</summary>
	internal sealed class PointProperty : PropertyDescriptor
	{
		internal PointProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a <see cref="ResolutionScale"/>.</summary>
	internal sealed class ResolutionScaleProperty : PropertyDescriptor
	{
		internal ResolutionScaleProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding an automatic exemption code action.</summary>
	internal sealed class ExemptionCodeActionProperty : PropertyDescriptor
	{
		internal ExemptionCodeActionProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a set of exemption codes.</summary>
	internal sealed class ExemptionCodesProperty : PropertyDescriptor
	{
		internal ExemptionCodesProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>A property holding a menu handle.</summary>
	internal sealed class MenuProperty : PropertyDescriptor
	{
		internal MenuProperty(string name, int code) : base(name, code) { }
	}

	/// <summary>
	/// The properties of the viewer. The codes are kept in step with stubs/trapeze_codes.h.
	/// </summary>
	internal static class TrapezeProperty
	{
		/// <summary>
		/// Each Name comes from nameof on its own field, so it always matches the field name, and
		/// renaming the field also changes the Name and the ToString text. No initialiser reads
		/// another field, so the order of these declarations does not affect the values.
		/// </summary>
		internal static readonly IntProperty AnnotationGroupCount = new IntProperty(nameof(AnnotationGroupCount), 1, 0);
		internal static readonly BoolProperty AnnotationTimesEnabled = new BoolProperty(nameof(AnnotationTimesEnabled), 2);
		internal static readonly BoolProperty AsynchronousMode = new BoolProperty(nameof(AsynchronousMode), 3);
		/// <summary>
		/// Only IntProperty carries a DefaultValue. For string, BOOL and the other kinds, this
		/// table says nothing about what a read gives when no document is open.
		/// </summary>
		internal static readonly StringProperty AuditCopyFilePath = new StringProperty(nameof(AuditCopyFilePath), 4);
		internal static readonly BoolProperty AutoProcessAccelerators = new BoolProperty(nameof(AutoProcessAccelerators), 5);
		internal static readonly BoolProperty BookmarkContextMenuEnabled = new BoolProperty(nameof(BookmarkContextMenuEnabled), 6);
		internal static readonly BoolProperty CanOpenWorkingFile = new BoolProperty(nameof(CanOpenWorkingFile), 7);
		internal static readonly BoolProperty CanSaveRedactionsToOriginalDocument = new BoolProperty(nameof(CanSaveRedactionsToOriginalDocument), 8);
		internal static readonly IntProperty CurrentPageAnnotationCount = new IntProperty(nameof(CurrentPageAnnotationCount), 9, 0);
		internal static readonly IntProperty CurrentPageNum = new IntProperty(nameof(CurrentPageNum), 10, 0);
		internal static readonly StringProperty CurrentStamp = new StringProperty(nameof(CurrentStamp), 11);
		internal static readonly IntProperty CurrentTool = new IntProperty(nameof(CurrentTool), 12, 0);
		internal static readonly IntProperty DefaultPrintRange = new IntProperty(nameof(DefaultPrintRange), 13, 0);
		internal static readonly PointProperty DibSize = new PointProperty(nameof(DibSize), 14);
		internal static readonly StringProperty DocOrigin = new StringProperty(nameof(DocOrigin), 15);
		internal static readonly BoolProperty DocumentChanged = new BoolProperty(nameof(DocumentChanged), 16);
		/// <summary>
		/// Reads -1 rather than 0 when there is nothing to read, as DocumentTypeOfOpenFile below
		/// also does. A caller checking for 0 would therefore not catch the unread case.
		/// </summary>
		internal static readonly IntProperty DocumentSaveType = new IntProperty(nameof(DocumentSaveType), 17, -1);
		internal static readonly IntProperty DocumentTypeOfOpenFile = new IntProperty(nameof(DocumentTypeOfOpenFile), 18, -1);
		internal static readonly StringProperty EmailFileName = new StringProperty(nameof(EmailFileName), 19);
		internal static readonly ExemptionCodeActionProperty ExemptionCodeAction = new ExemptionCodeActionProperty(nameof(ExemptionCodeAction), 20);
		internal static readonly BoolProperty ExemptionCodeNotifications = new BoolProperty(nameof(ExemptionCodeNotifications), 21);
		internal static readonly IntProperty ExemptionCodeSizeMethod = new IntProperty(nameof(ExemptionCodeSizeMethod), 22, 0);
		internal static readonly BoolProperty ExtPageNotificationsEnabled = new BoolProperty(nameof(ExtPageNotificationsEnabled), 23);
		/// <summary>
		/// Sits in name order like its neighbours but carries 171, far outside the 1 to 66 run of
		/// every other code. The Code, not the position in this list, is what identifies the
		/// property.
		/// </summary>
		internal static readonly BoolProperty FontsMissingNotification = new BoolProperty(nameof(FontsMissingNotification), 171);
		internal static readonly BoolProperty GenerateThumbnails = new BoolProperty(nameof(GenerateThumbnails), 24);
		internal static readonly BoolProperty HideTabletScribbleAnnotationPref = new BoolProperty(nameof(HideTabletScribbleAnnotationPref), 25);
		internal static readonly BoolProperty ImageContextMenuEnabled = new BoolProperty(nameof(ImageContextMenuEnabled), 26);
		internal static readonly BoolProperty IsBusy = new BoolProperty(nameof(IsBusy), 27);
		internal static readonly BoolProperty IsBusyProcessingThumbnails = new BoolProperty(nameof(IsBusyProcessingThumbnails), 28);
		internal static readonly BoolProperty KeepRedactedPages = new BoolProperty(nameof(KeepRedactedPages), 29);
		/// <summary>
		/// Another -1 default, so a read without a document differs from a read that returns 0.
		/// </summary>
		internal static readonly IntProperty LastAddedAnnotationNum = new IntProperty(nameof(LastAddedAnnotationNum), 30, -1);
		internal static readonly IntProperty MaxExemptionCodeFontSize = new IntProperty(nameof(MaxExemptionCodeFontSize), 31, 0);
		internal static readonly ExemptionCodesProperty MostRecentExemptionCodes = new ExemptionCodesProperty(nameof(MostRecentExemptionCodes), 32);
		internal static readonly BoolProperty MouseWheelZooms = new BoolProperty(nameof(MouseWheelZooms), 33);
		internal static readonly GroupsProperty NewAnnotationGroups = new GroupsProperty(nameof(NewAnnotationGroups), 34);
		/// <summary>
		/// Placed by name between NewAnnotationGroups and PageBackgroundColour, so its code 45
		/// interrupts the 34, 35 sequence while 44 and 46 appear further down. The list is ordered
		/// by name, not by code.
		/// </summary>
		internal static readonly BoolProperty NotificationsEnabled = new BoolProperty(nameof(NotificationsEnabled), 45);
		internal static readonly ColourProperty PageBackgroundColour = new ColourProperty(nameof(PageBackgroundColour), 35);
		internal static readonly IntProperty PageCount = new IntProperty(nameof(PageCount), 36, 0);
		internal static readonly IntProperty PageHeight = new IntProperty(nameof(PageHeight), 37, 0);
		internal static readonly IntProperty PageWidth = new IntProperty(nameof(PageWidth), 38, 0);
		internal static readonly BoolProperty ProgressNotifications = new BoolProperty(nameof(ProgressNotifications), 39);
		internal static readonly BoolProperty PromptToSaveThumbChanges = new BoolProperty(nameof(PromptToSaveThumbChanges), 40);
		internal static readonly IntProperty RedactedPageStyle = new IntProperty(nameof(RedactedPageStyle), 41, 0);
		internal static readonly StringProperty RedactedPageText = new StringProperty(nameof(RedactedPageText), 42);
		internal static readonly ColourProperty RedactionMixColour = new ColourProperty(nameof(RedactionMixColour), 43);
		internal static readonly BoolProperty RemoveExemptionCodesFromRedactedOutput = new BoolProperty(nameof(RemoveExemptionCodesFromRedactedOutput), 44);
		internal static readonly BoolProperty RemoveTiffThumbnails = new BoolProperty(nameof(RemoveTiffThumbnails), 46);
		internal static readonly IntProperty Rotation = new IntProperty(nameof(Rotation), 47, 0);
		internal static readonly BoolProperty SaveThumbnailChanges = new BoolProperty(nameof(SaveThumbnailChanges), 48);
		internal static readonly RectProperty SelectedRectangle = new RectProperty(nameof(SelectedRectangle), 49);
		internal static readonly BoolProperty ShowMoreInfoButton = new BoolProperty(nameof(ShowMoreInfoButton), 50);
		internal static readonly BoolProperty ShowThumbnailsProgress = new BoolProperty(nameof(ShowThumbnailsProgress), 51);
		/// <summary>
		/// The only MenuProperty in the table.
		/// </summary>
		internal static readonly MenuProperty StampMenu = new MenuProperty(nameof(StampMenu), 52);
		internal static readonly BoolProperty StatusBarVisible = new BoolProperty(nameof(StatusBarVisible), 53);
		internal static readonly BoolProperty ThumbContextMenuEnabled = new BoolProperty(nameof(ThumbContextMenuEnabled), 54);
		internal static readonly BoolProperty ThumbnailPaneVisible = new BoolProperty(nameof(ThumbnailPaneVisible), 55);
		internal static readonly IntProperty ThumbnailSelectionCount = new IntProperty(nameof(ThumbnailSelectionCount), 56, 0);
		internal static readonly PointProperty ThumbnailSize = new PointProperty(nameof(ThumbnailSize), 57);
		internal static readonly RectProperty ToolbarMenuLocation = new RectProperty(nameof(ToolbarMenuLocation), 58);
		internal static readonly BoolProperty ToolbarVisible = new BoolProperty(nameof(ToolbarVisible), 59);
		internal static readonly BoolProperty UpdateExistingThumbnails = new BoolProperty(nameof(UpdateExistingThumbnails), 60);
		internal static readonly BoolProperty UpdatePluginView = new BoolProperty(nameof(UpdatePluginView), 61);
		internal static readonly BoolProperty UserAnnotationsAreRedactions = new BoolProperty(nameof(UserAnnotationsAreRedactions), 62);
		/// <summary>
		/// XResolution and YResolution share one descriptor type and differ only in name and code,
		/// 63 and 64.
		/// </summary>
		internal static readonly ResolutionScaleProperty XResolution = new ResolutionScaleProperty(nameof(XResolution), 63);
		internal static readonly ResolutionScaleProperty YResolution = new ResolutionScaleProperty(nameof(YResolution), 64);
		internal static readonly IntProperty ZoomFactor = new IntProperty(nameof(ZoomFactor), 65, 0);
		/// <summary>
		/// The highest code of the 1 to 66 run; only FontsMissingNotification, at 171, lies above
		/// it.
		/// </summary>
		internal static readonly IntProperty ZoomFit = new IntProperty(nameof(ZoomFit), 66, 0);
	}
}
