// Stand-in for the game client MuClient.exe (a Godot game these machines lack): records its start
// (time, process id, working folder, arguments) as a line of MuClient.log in its working folder,
// then stays running until it is closed, as the game does.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

public static class MuClient
{
    public static void Main(string[] args)
    {
        File.AppendAllText("MuClient.log", DateTime.UtcNow.ToString("o") + " pid=" + Process.GetCurrentProcess().Id + " dir=" + Environment.CurrentDirectory + " args=" + string.Join(" ", args) + "\n");
        Thread.Sleep(Timeout.Infinite);
    }
}
