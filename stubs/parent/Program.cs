// Stand-in for the desktop app that starts MediaHost: it owns a visible window with a web view child
// (class Chrome_RenderWidgetHostHWND), owns the named pipe, starts MediaHost.exe as its direct child,
// sends each line of standard input as a command and prints each event line. It ends with the host's exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Lannovik.MediaHost.DesktopApp
{
    internal static class Program
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        private static int Main()
        {
            // WS_OVERLAPPEDWINDOW | WS_VISIBLE, then WS_CHILD | WS_VISIBLE.
            IntPtr window = CreateWindowEx(0, "LannovikDesktopApp", "Lannovik", 0x10CF0000u, 0, 0, 960, 600, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            IntPtr webView = CreateWindowEx(0, "Chrome_RenderWidgetHostHWND", "", 0x50000000u, 0, 40, 960, 560, window, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (window == IntPtr.Zero || webView == IntPtr.Zero)
            {
                Console.Error.WriteLine("The app's window could not be created.");
                return 1;
            }
            Console.WriteLine("parentHwnd " + window.ToInt64());

            string pipeName = "lannovik-media-" + Guid.NewGuid().ToString("N");
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MediaHost.exe");
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + host + "\" --pipe " + pipeName);
                start.UseShellExecute = false;
                using (Process process = Process.Start(start))
                {
                    IAsyncResult connecting = pipe.BeginWaitForConnection(null, null);
                    while (!connecting.AsyncWaitHandle.WaitOne(100))
                    {
                        if (process.HasExited)
                        {
                            return process.ExitCode;
                        }
                    }
                    pipe.EndWaitForConnection(connecting);

                    UTF8Encoding encoding = new UTF8Encoding(false);
                    Thread events = new Thread(delegate ()
                    {
                        try
                        {
                            StreamReader reader = new StreamReader(pipe, encoding);
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                Console.WriteLine(line);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                    events.Start();
                    Thread commands = new Thread(delegate ()
                    {
                        try
                        {
                            StreamWriter writer = new StreamWriter(pipe, encoding);
                            writer.NewLine = "\n";
                            writer.AutoFlush = true;
                            string line;
                            while ((line = Console.ReadLine()) != null)
                            {
                                writer.WriteLine(line);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        pipe.Dispose();
                    });
                    commands.IsBackground = true;
                    commands.Start();
                    process.WaitForExit();
                    events.Join(2000);
                    return process.ExitCode;
                }
            }
        }
    }
}
