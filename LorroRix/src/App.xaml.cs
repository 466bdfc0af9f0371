/*
 * Keeps the application to one running instance. Startup tries to create and own a named system
 * mutex; if another process already holds it, startup finds the running window by its title,
 * brings it forward, restores it if minimized, and shuts this instance down.
 */
using System;
using System.Windows;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;


namespace LorroRix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        /// <summary>
        /// Held in a static field so the owned mutex stays reachable for the life of the process.
        /// </summary>
        static Mutex TOTP_MUTEX;

        [DllImport("User32", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string win);

        [DllImport("User32")]
        private static extern IntPtr SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("User32")]
        private static extern bool OpenIcon(IntPtr hWnd);


        protected override void OnStartup(StartupEventArgs e)
        {
            // isStartable is true only when this call created the mutex; a second launch gets
            // false.
            TOTP_MUTEX = new Mutex(true, "NMBSTOTPMutex", out bool isStartable);

            if (!isStartable)
            {
                ActivateOtherWindow();
                this.Shutdown();
            }
        }


        private static void ActivateOtherWindow()
        {

            IntPtr other = FindWindow(null, "PRIBEVEX-CYDEVEL B-Key Authenticator");
            Console.WriteLine("result of findwindows: " + other.ToString());
            // FindWindow returns zero when no window has that exact title, and then nothing is
            // activated.
            if (other != System.IntPtr.Zero)
            {
                SetForegroundWindow(other);
                if (IsIconic(other))
                    OpenIcon(other);
            }
        }
    }
}
