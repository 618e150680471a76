using System;
using System.Runtime.InteropServices;
using SelvaRen.TrapezeProperties;


namespace SelvaRen {

    /// <summary>
    /// Provides the ability to resolve <see cref="ExemptionCodeActions"/>
    /// into an actual <see cref="TrapezeExemptionCodes"/> collection. The action may
    /// ocurr automatically or by prompting the user via the Trapeze 'add exemption
    /// code' menu or custom dialog.
    /// <para/>See <see cref="ExemptionCodeActions"/> for a description of each
    /// possible action.
    /// </summary>
    public class AutoExemptionCodeAction : IDisposable
    {
        private ExemptionCodeActionInfo actionInfo;

        /// <summary>Tells Trapeze to do nothing when adding exemption codes automatically.</summary>
        public static readonly AutoExemptionCodeAction DoNothing =
            new AutoExemptionCodeAction(new ExemptionCodeActionInfo(ExemptionCodeActions.NoExemptionCodes));

        private bool disposed = false;

        internal AutoExemptionCodeAction(ExemptionCodeActionInfo actionInfo) {
            this.actionInfo = actionInfo;
        }

        /// <summary>
        /// Executes the current action and obtains the corresponding exemption
        /// code collection. Depending on the action type, this may be done
        /// automatically or by the displaying the Trapeze 'add exemption code'
        /// menu or a custom dialog.
        /// </summary>
        /// <param name="plugin">The plugin to use to obtain the exemption codes.</param>
        /// <returns>
        /// The exemption codes corresponding to the action. If the action type
        /// is <c>NoExemptionCodes</c> or the user cancelled the dialog/menu
        /// that provides the exemption codes, an empty pair is returned.</returns>
        public TrapezeExemptionCodes GetExemptionCodes(TrapezePlugin plugin) {
            switch(actionInfo.Action) {
                case ExemptionCodeActions.ShowAddMenu:
                    return GetExemptionCodeByMenu(plugin);

                case ExemptionCodeActions.FromSettings:
                    // The 1 and the increment in the helper pass a library call depth on to the
                    // callee.
                    return GetExemptionCodesFromActionInfo(1);

                case ExemptionCodeActions.ShowDialog:
                    return GetExemptionCodesByDialog(plugin);

                case ExemptionCodeActions.MostRecent:
                    return GetMostRecentExemptionCodes(plugin, 1);

                case ExemptionCodeActions.NoExemptionCodes:
                    return new TrapezeExemptionCodes(); // Do nothing - no exemption codes

                // An unrecognised action is logged, then handled like ShowDialog, so the user is
                // still prompted.
                default:
                    MIVITIX_Logging.Log.Warning(String.Format("Failed to get exemption code pairs: " +
                     "Unknown automatic exemption code action - {0}", actionInfo.Action), 1);
                    // A goto case is needed here because C# does not allow one switch section to
                    // fall through into another.
                    goto case ExemptionCodeActions.ShowDialog;
            }
        }

        internal ExemptionCodeActionInfo ActionInfo { get { return actionInfo; } }

        /// <summary>
        /// Opens the menu one third of the way across and down the plugin window. For example, a
        /// window at (100,200) that is 900×600 gives the point (400,400).
        /// </summary>
        private TrapezeExemptionCodes GetExemptionCodeByMenu(TrapezePlugin plugin) {
            WinRect windowRect = GetWindowRect(plugin.Handle);
            int locationX = windowRect.Left + windowRect.Width / 3;
            int locationY = windowRect.Top + windowRect.Height / 3;

            WinPoint location = new WinPoint(locationX, locationY);
            return plugin.ShowExemptionCodeMenu(location, plugin.Handle);
        }

        /// <summary>
        /// The depth is passed by value, so the increment only affects the argument passed on.
        /// </summary>
        private TrapezeExemptionCodes GetExemptionCodesFromActionInfo(int libraryCallDepth) {
            libraryCallDepth++;
            return TrapezeExemptionCodes.MakeTrapezeExemptionCodes(true, actionInfo.exemptionCodePairs,
             actionInfo.Size, libraryCallDepth);
        }

        /// <summary>
        /// The dialog fills the codes through a ref parameter. If it leaves them untouched, the
        /// result is the empty value built here.
        /// </summary>
        private TrapezeExemptionCodes GetExemptionCodesByDialog(TrapezePlugin plugin) {
            TrapezeExemptionCodes tpzExemptionCodes = new TrapezeExemptionCodes();
            plugin.ShowExemptionCodeDialog(ref tpzExemptionCodes, plugin.Handle);
            return tpzExemptionCodes;
        }

        private TrapezeExemptionCodes GetMostRecentExemptionCodes(TrapezePlugin plugin, int libCallDepth) {
            libCallDepth++;
            return plugin.Get(TrapezeProperty.MostRecentExemptionCodes, libCallDepth);
        }


        #region Disposal ------------------------------- 

        ~AutoExemptionCodeAction() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the action info, and the flag makes a second call do
        /// nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }

            if (disposing) {
                actionInfo.Dispose();
            }

            disposed = true;
        }
        #endregion

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, ref WinRect rect);

        /// <summary>
        /// A window handle that is not valid makes GetWindowRect return false, which becomes a
        /// TrapezeException here.
        /// </summary>
        private WinRect GetWindowRect(IntPtr hWnd) {
            WinRect windowRect = new WinRect();
            if (!GetWindowRect(hWnd, ref windowRect)) {
                throw new TrapezeException("Failed to get window location");
            }
            return windowRect;
        }
    }
}
