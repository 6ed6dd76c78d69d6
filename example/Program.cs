// Starts the host and ticks the game in real time, while lines from standard input go to the game's
// console as a player types them. "quit" (or the end of the input) saves and leaves.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Host.Start(Host.Parse(args));
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = System.Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        for (int i = 0; i < 5; i++) Engine.Tick(0.05f);
        while (true)
        {
            string line;
            if (lines.TryTake(out line, 50))
            {
                if (line.Trim() == "quit") break;
                System.Console.WriteLine("> " + line);
                global::Console.instance.TryRunCommand(line);
            }
            else if (lines.IsCompleted) break;
            Engine.Tick(0.05f);
        }
        Host.Quit();
    }
}
