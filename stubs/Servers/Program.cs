// Stands in for the game's servers: runs them on 127.0.0.1 (port from the command line, default 8642) until Ctrl+C.
using System;
using System.Threading;

namespace Servers
{
    static class Program
    {
        static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : Server.DefaultPort, args.Length > 1 ? args[1] : null).Start();
            Console.WriteLine("Servers: Goop " + server.Url + ", Calvirel " + server.Url + "/calvirel, content " + server.Url + "/content/ (Ctrl+C stops)");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }
}
