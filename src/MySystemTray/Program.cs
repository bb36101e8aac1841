/*
 * Starts the TLS server by reading TlsServer.Instance, then blocks Main until SIGINT or SIGTERM
 * arrives, stops the server and prints whether it is still live.
 */
using ObroTix;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MySystemTray
{
    static class Program
    {
        static void Main()
        {
            ManualResetEventSlim stop = new ManualResetEventSlim();
            // Setting Cancel keeps the runtime from ending the process at once, so Main wakes from
            // Wait and stops the server itself before the registrations are disposed.
            Action<PosixSignalContext> onSignal = context => { context.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                TlsServer server = TlsServer.Instance;
                Console.WriteLine("Servis slusa na https://localhost:5123, aktivan: " + server.isInstanceLive());
                stop.Wait();
                server.ServerStop();
                Console.WriteLine("Servis je zaustavljen, aktivan: " + server.isInstanceLive());
            }
        }
    }
}
