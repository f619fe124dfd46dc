// The start: a listen host (or, with --connect, a client) running the plug-in in the stand-in host.
// Frames run all the time; typed commands are carried out between frames.
using System.Collections.Concurrent;
using System.Threading;

namespace ValheimSpawner.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ExampleHost host = ExampleHost.FromArgs(args);
            host.Start();
            System.Console.WriteLine("Ready. Commands: key, click, type, drag, wait, screen, world, quit.");
            var lines = new BlockingCollection<string>();
            new Thread(() => { string read; while ((read = System.Console.ReadLine()) != null) lines.Add(read); }) { IsBackground = true }.Start();
            while (true)
            {
                if (!lines.TryTake(out string line, 50)) { host.Frames(1); continue; }
                if (line.Trim() == "quit") return 0;
                System.Console.Write(host.Execute(line));
            }
        }
    }
}
