/*
 * Shows a message box for exceptions that nothing else caught. Init creates the single instance,
 * whose constructor hooks Windows Forms thread exceptions and app-domain unhandled exceptions.
 * UI-thread exceptions are routed to ThreadException, so the application keeps running.
 * Domain-level exceptions are only reported before the runtime ends the process.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace UnhandledExceptionHandler
{
    public class UnhandledExceptionHandler
    {
        static UnhandledExceptionHandler instance;

        string eventLogSourcename;

        public static void Init(string logName)
        {
            instance = new UnhandledExceptionHandler();
            instance.eventLogSourcename = logName;
        }

        private UnhandledExceptionHandler()
        {
            Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionHandler);
            // SetUnhandledExceptionMode throws if a window already exists, so Init has to run
            // before any form is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(DomainExceptionHandler);
        }

        private void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            ShowErrorMessage(e.Exception);
        }

        private void DomainExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not derive from Exception, for example an object thrown
                // from another language, which is why there is a generic fallback message.
                if (e.ExceptionObject is Exception)
                {
                    Exception err = e.ExceptionObject as Exception;
                    ShowErrorMessage(err);
                }
                else
                {
                    MessageBox.Show("Unknown Error", "Eror", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch
            {
                // we failed... nothing much we can do.
            }
        }

        private void ShowErrorMessage(Exception ex)
        {
            MessageBox.Show(ex.Message, "Warning - Unhandled Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);          
        }
    }
}
