using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using MIVITIX_Logging;
using SelvaRen.Notifications;
using SelvaRen.TrapezeProperties;

namespace SelvaRen
{
  /// <summary>
  /// To print a document, we need to give its printing method (PrintDocument)
  /// a parent window.  To print before displaying a document, we need to display something
  /// else first, and use that as a parent window.  PrintingParentForm is a class to do the
  /// display and provide us with information about missing fonts.
  /// </summary>
  public class PrintingParentForm : Form
  {
    /// <summary>
    /// A 1x1 borderless form with no taskbar entry, owned by the caller's window so it centres on
    /// it and stays above it.
    /// </summary>
    public PrintingParentForm(Form parentWindow, Printing.MissingFontOptions fontAction, bool cadBlackBackground)
    {
      StartPosition = FormStartPosition.CenterParent;
      Width = 1;
      Height = 1;
      Visible = false;

      MissingFontAction = fontAction;
      CadModelBlackBackground = cadBlackBackground;

      Owner = parentWindow;
      _tpzWindowHandle = IntPtr.Zero;
      MissingFontsIndicated = false;

      ShowInTaskbar = false;
      FormBorderStyle = FormBorderStyle.None;
      Load += OnLoadHandler;

      // parentWindow must not be null; its Icon is dereferenced here and it is used as Owner.
      Icon = parentWindow.Icon;
    }

    private void OnLoadHandler(object sender, EventArgs e)
    {
      this.Location = this.Owner.Location;
      this.Size = new Size(0, 0);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern Int32 SendMessage(IntPtr hWindow, Int32 message, Int32 wParam, Int32 lParam);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern Int32 SendMessage(IntPtr hWindow, int message, string wParam, Variant lParam);

    public Printing.MissingFontOptions MissingFontAction;
    public bool MissingFontsIndicated;
    public bool CadModelBlackBackground;
    public List<string> FontNames;
    public string FontDefaultName;

    /// <summary>
    /// Exceptions are logged and swallowed so none escapes the window procedure into the native
    /// message loop.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
      try
      {
        HandleWindowMessage(ref message);
      }
      catch (Exception x)
      {
        Log.Error(x, "Trapeze: Failed to process window message");
      }
    }

    private void HandleWindowMessage(ref Message message)
    {
      // WM_NOTIFY is not passed to base.WndProc; message.Result set by the handler is the reply to
      // the sender.
      const int WM_NOTIFY = 0x004E;
      const int WM_PARENTNOTIFY = 0x0210;
      switch (message.Msg)
      {
        case WM_NOTIFY:
          HandleNotificationMessage(ref message);
          break;

        case WM_PARENTNOTIFY:
          HandleParentNotifyMessage(ref message);
          break;

        default:
          base.WndProc(ref message);
          break;
      }
    }

    /// <summary>
    /// If this is the notification from child window creation, set the handle
    /// to this parent form as the owner of any Notifications.
    /// </summary>
    private void HandleParentNotifyMessage(ref Message message)
    {
      try
      {
        int parentMessage = (int)message.WParam;
        // A wParam of 1 is WM_CREATE: a child window was created, and its handle comes in lParam.
        if (parentMessage == 1)
        {
          Log.Verbose($"Trapeze: msg={message.Msg} wparam={message.WParam} lparam={message.LParam}", 1);
          // The child window's handle must be stored before the SendMessage helpers run, because
          // they throw while it is zero.
          _tpzWindowHandle = message.LParam;
          SetCADModelBackgroundColorPreference(CadModelBlackBackground);
          SetNotifications();
          SetFontMissingNotifications();
        }
      }
      catch (Exception x)
      {
        Log.Error(x, "Trapeze: Failed to handle Set Font Missing Notifications message");
      }
      base.WndProc(ref message);
    }

    private void SetNotifications()
    {
      const int plugin_notification_default = 0x0001;       // Default=On
      // Success here is a return value of exactly -1; any other value throws.
      if (SendMessage(TrapezeMessage.SetProperty, TrapezeProperty.NotificationsEnabled.Code, plugin_notification_default) != -1)
      {
        throw new TrapezeException("Failed to activate trapeze notifications.");
      }
    }

    private void SetFontMissingNotifications()
    {
      const int notifications_default = 0x0001;             // Default=On
      if (SendMessage(TrapezeMessage.SetProperty, TrapezeProperty.FontsMissingNotification.Code, notifications_default) != -1)
      {
        throw new TrapezeException("Failed to activate font missing notifications.");
      }
    }

    private void SetCADModelBackgroundColorPreference(bool blackBackground)
    {
      // The Variant carries the bool, and its ToString output goes into the log line and the error
      // message.
      var darkOption = new Variant(blackBackground);
      string key = "CAD\\Model\\Black Background";
      if (SendMessage(TrapezeMessage.SetPreference, key, darkOption) != -1)
      {
        throw new TrapezeException($"Failed to set [{key}] to {darkOption}");
      }
      Log.Info($"Trapeze: Set CAD Background Color preference [{key}] to {darkOption}", 1);
    }

    /// <summary>
    /// Receive SendMessageCallback notifications from the printing call, passing them
    /// to an appropriate handler method to process the notification.  Results of packaging
    /// information are passed as calling arguments, from the receiving method, to the method
    /// that packages message contents - so that it returns the appropriate result to .Net's
    /// Invoke() method.
    /// </summary>
    /// <remarks>
    /// The message contents are passed via the windows message structure's lParam field.
    /// </remarks>
    private void HandleNotificationMessage(ref Message message)
    {
      try
      {
        if (IsFontsMissingNotification(ref message))
        {
          FontDefaultName = _currentNotification.defaultFont;
          FontNames = FontMissingNotification.MakeTrapezeFontList(_currentNotification.missingFonts);
          message.Result = HandleNotificationMessage(_currentNotification, ref message);
        }
      }
      catch (Exception x)
      {
        Log.Error(x, $"Trapeze: Failed to handle message {message} for notification {_currentNotification}");
      }
      finally
      {
        // The notification is cleared in every case so the next message never sees stale data.
        _currentNotification = null;
      }
    }

    private bool IsFontsMissingNotification(ref Message message)
    {
      const int HostPC_Message_FONT_NOTIFY_MISSING_FONTS = 58;
      // No notification is treated as ours until the child window handle is known.
      if (_tpzWindowHandle == IntPtr.Zero)
        return false;

      var pluginNotification = (PluginNotification)message.GetLParam(typeof(PluginNotification));
      // The header is read first, and the full font notification is marshalled only when both the
      // sender and the code match.
      if (pluginNotification.FromWindowHandle != _tpzWindowHandle ||
          pluginNotification.NotificationCode != HostPC_Message_FONT_NOTIFY_MISSING_FONTS)
      {
        return false;
      }

      _currentNotification = (FontMissingNotification)message.GetLParam(typeof(FontMissingNotification));
      return true;
    }

    private IntPtr HandleNotificationMessage(PluginNotification notification, ref Message message)
    {
      using (new LogTimer($"Handling {notification.GetType()}"))
      {
        MissingFontsIndicated = true;
        // Presumably writes changes back into the native lParam memory before the reply is
        // returned.
        notification.UpdateLParam(message.LParam);
        // The user's chosen action goes back to the library as the message result, with the enum
        // value becoming the reply code; fonts that were installed are our own status, and to the
        // library they mean continue.
        if (MissingFontAction == Printing.MissingFontOptions.MissingFontsContinueFontsWereInstalled)
          return (IntPtr)(int)Printing.MissingFontOptions.MissingFontsContinue;
        return (IntPtr)(int)MissingFontAction;
      }
    }

    private int SendMessage(TrapezeMessage message, int wParam, int value)
    {
      if (_tpzWindowHandle == IntPtr.Zero)
      {
        throw new InvalidOperationException("Trapeze printing window not initialised");
      }
      return SendMessage(_tpzWindowHandle, message.Code, wParam, value);
    }

    private int SendMessage(TrapezeMessage message, string wParam, Variant value)
    {
      if (_tpzWindowHandle == IntPtr.Zero)
      {
        throw new InvalidOperationException("Trapeze printing window not initialised");
      }
      return SendMessage(_tpzWindowHandle, message.Code, wParam, value);
    }

    private IntPtr _tpzWindowHandle;
    private FontMissingNotification _currentNotification = null;
  }
}
