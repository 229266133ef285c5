/*
 * Stand-in for the game client, BasketballGame/basketball.exe: it writes the arguments that the
 * launcher started it with to args.txt beside itself, writes a log to its standard output, more
 * than a pipe holds, runs for a few seconds and exits.
 */
using System;
using System.IO;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        // The launcher may start it by a path with backslashes, which Mono keeps in the location.
        string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', Path.DirectorySeparatorChar));
        File.WriteAllText(Path.Combine(folder, "args.txt"), string.Join(" ", args));
        Console.Write(new string('.', 100000));
        Thread.Sleep(3000);
    }
}
