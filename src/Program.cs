using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace VeldaRio
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiAwarenessContext);

        private static class DpiAwarenessContext
        {
            public const int PerMonitorAwareV2 = -4;
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // 设置高DPI支持
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) // 仅限 Windows
            {
                // The context is a handle, so it is passed pointer-sized. Windows before 10 version
                // 1703 has no such entry point; the program then starts without it.
                try
                {
                    SetProcessDpiAwarenessContext(new IntPtr(DpiAwarenessContext.PerMonitorAwareV2));
                }
                catch (EntryPointNotFoundException)
                {
                }
            }
            
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Application startup failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
