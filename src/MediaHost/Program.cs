/*
 * Entry point: bad arguments exit with 2, and any exception while building or running the
 * application exits with 1. Otherwise the result of Run is returned.
 */
using System;

namespace Lannovik.MediaHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string pipeName;
            if (!Arguments.TryGetPipeName(args, out pipeName))
            {
                return 2;
            }

            MediaHostApplication application = null;

            try
            {
                application = new MediaHostApplication(pipeName);
                return application.Run();
            }
            catch
            {
                return 1;
            }
            finally
            {
                // Application is disposed only if its constructor completed, because a throwing
                // constructor leaves it null.
                if (application != null)
                {
                    application.Dispose();
                }
            }
        }
    }
}
