/*
 * Tests for the viewer's annotation work, each run against a fresh HostedPlugin with TIFF files
 * from TestFiles: adding and reading back annotations, deleting by group, exemption codes, stamps
 * with preferences, and per-kind annotation rules. Persistence is checked by saving or writing in
 * one host and opening or initialising again in a second host on the same path. The two Codes
 * helpers convert between flat code/description pairs and TrapezeExemptionCodes, so asserts can
 * compare plain arrays of codes.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;
	using Xunit;

	/// <summary>
	/// Jobs 5, 6, 17, 18 and 19: annotations, redactions, groups, exemption codes, stamps and preferences in the
	/// viewer.
	/// </summary>
	public class ViewerAnnotationTests
	{
		/// <summary>
		/// Builds exemption codes from alternating arguments: Codes("s.22", "Personal") gives codes
		/// ["s.22"] and descriptions ["Personal"]. An odd number of arguments makes pairs[i + 1]
		/// run past the end, and no arguments gives empty lists.
		/// </summary>
		private static TrapezeExemptionCodes Codes(params string[] pairs)
		{
			var codes = new List<string>();
			var descriptions = new List<string>();
			for (int i = 0; i < pairs.Length; i += 2) { codes.Add(pairs[i]); descriptions.Add(pairs[i + 1]); }
			return new TrapezeExemptionCodes(codes, descriptions, false);
		}

		/// <summary>
		/// Two annotations are added to page 1 and read back in the first host, which then saves. A
		/// second host reopens the same path to show that both annotations, the redaction ID and
		/// the bounding rectangle were kept in the file.
		/// </summary>
		[Fact]
		public void AnnotationsAddedToAPageAreReadBackAndKeptWithTheSavedDocument()
		{
			string path = TestFiles.Tiff((300, 200), (300, 200));
			Guid redactionId;
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(path, false, 1);
				plugin.NewAnnotationGroup = "Reviewers";
				var redaction = new RR_RectangleRedactionAnnotation(new WinRect(10, 20, 110, 60), "Search", Codes("s.22", "Personal"), 1);
				var rectangle = new RR_RectangleAnnotation(new WinRect(50, 100, 250, 180), "Notes", "Check this");

				// AddAnnotation returns the new annotation's index on the page, so the redaction
				// is 0 and the rectangle is 1.
				Assert.Equal(0, plugin.AddAnnotation(redaction));
				Assert.Equal(1, plugin.AddAnnotation(rectangle));

				List<RR_Annotation> annotations = plugin.CurrentPageAnnotations;
				Assert.Equal(2, plugin.AnnotationCount);
				Assert.Equal("Search", annotations[0].GetProperty(RR_Annotation.Properties.Source));
				// The ID is copied out of the first host so the second host can check it after
				// reopening.
				redactionId = redaction.RedactionID;
				Assert.Equal(redactionId, annotations[0].RedactionID);
				// Splitting on the quote character and taking element 1 picks out the text between
				// the first pair of quotes in ToString, which here is the note text.
				Assert.Equal("Check this", annotations[1].ToString().Split('"')[1]);
				Assert.Equal(AnnotationTypes.RectangleText, plugin.GetAnnotationType(1));
				Assert.Equal(new WinRect(50, 100, 250, 180), plugin.GetAnnotationBoundingRectangle(1));
				Assert.True(plugin.PageIsRedacted(1));
				// Only the code is compared, not its description "Personal".
				Assert.Equal(new[] { "s.22" }, Codes(plugin.GetExemptionCodes(0)));
				Assert.True(plugin.Save());
			}
			// A new host proves the state came from the saved file and not from memory.
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(path, false, 1);
				Assert.Equal(2, host.Plugin.AnnotationCount);
				Assert.Equal(redactionId, host.Plugin.CurrentPageAnnotations[0].RedactionID);
				Assert.Equal(new WinRect(10, 20, 110, 60), host.Plugin.GetAnnotationBoundingRectangle(0));
				Assert.False(host.Plugin.PageIsRedacted(2));

				// A redundant redaction ID is dropped and the first one kept.
				host.Plugin.SetAnnotationGroups(0, new List<string> { "{" + redactionId + "}", "{" + Guid.NewGuid() + "}" });
				Assert.Equal(redactionId, host.Plugin.CurrentPageAnnotations[0].RedactionID);
			}
		}

		/// <summary>
		/// Each of the two pages gets one note placed in "Draft" and one note left in its default
		/// group. Deletion by group is then tried on one page and on all pages, first with the host
		/// cancelling each deletion and then with it allowing them.
		/// </summary>
		[Fact]
		public void AGroupIsDeletedFromAllPagesUnlessTheHostCancels()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((300, 200), (300, 200)), false, 1);
				for (int page = 1; page <= 2; page++)
				{
					plugin.CurrentPageNum = page;
					plugin.AddAnnotation(new RR_RectangleAnnotation(new WinRect(0, 0, 10, 10), "Notes", "a"));
					// Index 0 is the note just added, so only note "a" moves into "Draft".
					plugin.SetAnnotationGroups(0, new List<string> { "Draft" });
					plugin.AddAnnotation(new RR_RectangleAnnotation(new WinRect(0, 0, 10, 10), "Notes", "b"));
				}
				// After the loop page 2 is current. Its first note has had its group replaced by
				// "Draft", and the second has the default group built from its source "Notes".
				Assert.Equal(new[] { "Draft", "PropSrc_Notes" }, new[] { plugin.GetAnnotationGroup(0), plugin.GetAnnotationGroup(1) });
				Assert.Equal(4, plugin.AnnotationGroupCount);

				// Notifications must be on for the deleting events below to fire.
				plugin.NotificationsEnabled = true;
				var deleting = new List<int>();
				bool cancel = true;
				// The handler records each annotation number it is asked about and cancels
				// whenever cancel is true.
				plugin.AnnotationDeletingEvent += (sender, e) => { deleting.Add(e.AnnotationNum); e.Cancel = cancel; };
				plugin.DeleteAnnotations("Draft");
				// Only the "Draft" note on the current page, at index 0, is offered for deletion,
				// and the cancel leaves both notes in place.
				Assert.Equal(new[] { 0 }, deleting);
				Assert.Equal(2, plugin.AnnotationCount);

				// About several at once, with no handler for several, the host is asked about each.
				plugin.DeleteAnnotationsFromAllPages("Draft");
				// One earlier entry plus one request per page gives three zeros, and every one is
				// cancelled.
				Assert.Equal(new[] { 0, 0, 0 }, deleting);
				Assert.Equal(2, plugin.AnnotationCount);

				cancel = false;
				// With a handler for several deletions attached and cancel now false, the
				// deletions on both pages go through.
				plugin.AnnotationsDeletingEvent += (sender, e) => { };
				plugin.DeleteAnnotationsFromAllPages("Draft");
				Assert.Equal(1, plugin.AnnotationCount);
				// Page 1 lost its "Draft" note as well, so its remaining annotation at index 0 is
				// the default-group note.
				plugin.CurrentPageNum = 1;
				Assert.Equal("PropSrc_Notes", plugin.GetAnnotationGroups(0)[0]);
				Assert.Throws<ArgumentOutOfRangeException>(() => plugin.DeleteAnnotations("Draft", 0));
			}
		}

		/// <summary>
		/// A redaction starts with no codes. Setting codes on it also makes them the most recent
		/// codes. A second redaction added under the automatic action takes the codes chosen by the
		/// host's handler.
		/// </summary>
		[Fact]
		public void ExemptionCodesAreSetReadBackAndOfferedAsTheMostRecent()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((300, 200)), false, 1);
				plugin.AddAnnotation(new RR_RectangleRedactionAnnotation(new WinRect(0, 0, 50, 50), "Search", Codes(), 0));
				Assert.Empty(Codes(plugin.GetExemptionCodes(0)));

				// Two pairs are set, and both the annotation and MostRecentExemptionCodes report
				// s.22 then s.47 in the order given.
				plugin.SetExemptionCodes(0, Codes("s.22", "Personal", "s.47", "Commercial"));
				Assert.Equal(new[] { "s.22", "s.47" }, Codes(plugin.GetExemptionCodes(0)));
				Assert.Equal(new[] { "s.22", "s.47" }, Codes(plugin.MostRecentExemptionCodes));
				// Every character is kept, whatever its encoded length.
				Codes("§ 22", "Persönliche Daten (§)").GetValues(out List<string> codes, out List<string> descriptions);
				Assert.Equal(("§ 22", "Persönliche Daten (§)"), (codes.Single(), descriptions.Single()));
				Assert.Equal(new[] { "s.22" }, Codes(plugin.ShowExemptionCodeMenu(new WinPoint(0, 0), host.Form.Handle)));
				// The viewer's automatic action starts as the add menu, shown over the control.
				Assert.Equal(new[] { "s.22" }, Codes(plugin.AutoExemptionCodeAction.GetExemptionCodes(plugin)));

				// A redaction added while the automatic action is on gets the codes the host's handler picks.
				plugin.NotificationsEnabled = true;
				// Both NotificationsEnabled and ExemptionCodeNotifications are turned on before
				// AddingAutoExemptionCodesEvent is expected to be raised.
				plugin.ExemptionCodeNotifications = true;
				plugin.AddingAutoExemptionCodesEvent += (sender, e) => e.Action = ExemptionCodeActions.MostRecent;
				plugin.AddAnnotation(new RR_RectangleRedactionAnnotation(new WinRect(0, 0, 50, 50), "Search", Codes(), 0));
				Assert.Equal(new[] { "s.22", "s.47" }, Codes(plugin.GetExemptionCodes(1)));
			}
		}

		/// <summary>
		/// The plugin is hosted without being initialised, so each host calls Initialise with the
		/// same new ini path. Values written by the first host can then be read by the second.
		/// </summary>
		[Fact]
		public void AStampIsChosenFromTheMenuAndAPreferenceIsWrittenAndReadBack()
		{
			string ini = TestFiles.NewPath(".ini");
			using (var host = new HostedPlugin(false))
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Initialise(ini, "Tests", new Trapeze(null, null, null, "Tests"), 1);
				string shared = TestFiles.NewPath(".txt");
				// The stamp file holds one stamp name per line. "Paid" is the last line, and it
				// appears as the last menu item.
				File.WriteAllLines(shared, new[] { "Received", "Paid" });
				plugin.ReloadStamps(shared, false);
				var menu = new ToolStripMenuItem();
				plugin.PopulateStampMenu(menu.DropDownItems, (sender, e) => { });
				ToolStripItem paid = menu.DropDownItems.Cast<ToolStripItem>().Last();
				Assert.Equal("Paid", paid.Text);

				// An id of -1 is refused with an exception.
				Assert.Throws<TrapezeException>(() => plugin.CurrentStampId = -1);
				plugin.CurrentStampId = ((Stamp)paid.Tag).Id;
				Assert.Equal("Paid", plugin.CurrentStampName);
				// An unknown stamp name is ignored without an exception, and the current stamp
				// stays "Paid".
				plugin.CurrentStampName = "Unknown";
				Assert.Equal("Paid", plugin.CurrentStampName);

				TrapezePreferences preferences = plugin.GetPreferences();
				preferences.Set(@"CAD\Model\Black Background", true);
				// Write stores the value in the ini file, which the second host reads back.
				preferences.Write();
			}
			using (var host = new HostedPlugin(false))
			{
				host.Plugin.Initialise(ini, "Tests", new Trapeze(null, null, null, "Tests"), 1);
				Assert.True(host.Plugin.GetPreferences().GetBool(@"CAD\Model\Black Background"));
				// A key that was never written throws instead of returning false.
				Assert.Throws<TrapezeException>(() => host.Plugin.GetPreferences().GetBool(@"CAD\Model\Unset"));
			}
		}

		/// <summary>
		/// Behaviour that depends on the kind of annotation is checked on one rectangle note (index
		/// 0) and one picture (index 1): timestamps, selection of a hidden annotation, and the
		/// display background colour.
		/// </summary>
		[Fact]
		public void AnnotationRulesAnswerForTheKindOfAnnotation()
		{
			using (var host = new HostedPlugin())
			{
				TrapezePlugin plugin = host.Plugin;
				plugin.Open(TestFiles.Tiff((300, 200)), false, 1);
				plugin.AddAnnotation(new RR_RectangleAnnotation(new WinRect(0, 0, 50, 50), "Notes", "a"));
				string picture = TestFiles.Tiff((8, 8));
				plugin.AddAnnotation(new RR_PictureAnnotation(new WinRect(60, 0, 90, 30), "Logo", picture, 1));
				List<RR_Annotation> annotations = plugin.CurrentPageAnnotations;

				// No times were recorded while annotation times were off; later changes are timed.
				Assert.Null(plugin.GetCreationTime(0));
				plugin.AnnotationTimesEnabled = true;
				// With times on, changing the groups sets the modified time, but the creation time
				// stays null because the note was created before times were enabled.
				plugin.SetAnnotationGroups(0, new List<string> { "Checked" });
				Assert.Null(plugin.GetCreationTime(0));
				// The window of one minute either side of UTC now allows for test run time.
				Assert.InRange(plugin.GetModifiedTime(0).Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

				// A watermark cannot be selected, so it cannot be shown mixed; the call returns quietly.
				plugin.SetAnnotationWatermarkProperties(0);
				plugin.SetAnnotationDisplayMode(annotations[0], TrapezePlugin.DisplayModes.Hidden);
				// Annotation 0 was hidden just above, and selecting it throws. The visible picture
				// at index 1 can still be selected.
				Assert.Throws<TrapezeException>(() => plugin.SelectAnnotation(0));
				plugin.SelectAnnotation(1);
				Assert.True(plugin.IsSelected(annotations[1]));

				plugin.SetAnnotationDisplayBackgroundColour(0, TrapezeColour.White);
				Assert.Equal(TrapezeColour.White, plugin.GetAnnotationDisplayBackgroundColour(0));
				// The rectangle note accepts a background colour, but the picture annotation
				// refuses one with InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => plugin.SetAnnotationDisplayBackgroundColour(1, TrapezeColour.White));
				Assert.Equal(AnnotationTypes.Picture, plugin.GetAnnotationType(1));
			}
		}

		/// <summary>
		/// Keeps only the code values and drops the descriptions, so results can be compared as
		/// plain string arrays.
		/// </summary>
		private static string[] Codes(TrapezeExemptionCodes codes)
		{
			codes.GetValues(out List<string> values, out List<string> descriptions);
			return values.ToArray();
		}
	}
}
