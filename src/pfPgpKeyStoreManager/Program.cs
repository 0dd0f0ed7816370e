/*
 * Starts the Windows Forms application. It sets rendering defaults and configures the global error
 * handler to write to the application log only and keep running. It then runs the main form, which
 * it keeps in a static field.
 */
using System;
using System.Windows.Forms;

namespace pfPgpKeyStoreManager
{
  internal static class Program
  {
    public static MainForm _mainForm;

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
      Application.EnableVisualStyles();
      // This must be called before any form is created, or it throws.
      Application.SetCompatibleTextRenderingDefault(false);

      AppGlobals.CAppGlobalErrorHandler.WriteToAppLog = true;
      AppGlobals.CAppGlobalErrorHandler.WriteToEventLog = false;
      AppGlobals.CAppGlobalErrorHandler.CancelApplicationOnGlobalError = false;

      // Exceptions that go unhandled on the UI thread's message loop are routed to this handler.
      Application.ThreadException += AppGlobals.CAppGlobalErrorHandler.GlobalErrorHandler;

      _mainForm = new MainForm();
      Application.Run(_mainForm);
    }
  }
}
