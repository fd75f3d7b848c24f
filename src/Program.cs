/*
 * If init returns true, Execute starts on a background thread once the form is shown while
 * Application.Run keeps the window going; otherwise Execute runs on this thread with no window.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LauncherApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form();
            if (form.init())
            {
                form.Shown += (sender, e) => new Thread(form.Execute) { IsBackground = true }.Start();
                Application.Run(form);
            }
            else
            {
                form.Execute();
            }
        }
    }
}
