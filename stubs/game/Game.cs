/*
 * Stand-in for the game (Bin64/Game.exe) and, copied under that name, for the Auto program
 * (Auto/BatDau_SuDung_AutoTLBB.exe); both are hosts outside this project. It appends the name it
 * runs under, its arguments and its working folder to started.log in that folder. As Game.exe it
 * then stays running for a minute, as a game window would.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

static class StandIn {
    static void Main(string[] arguments) {
        var name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        File.AppendAllText("started.log", String.Format("{0} [{1}] in {2}{3}", name, String.Join(" ", arguments), Environment.CurrentDirectory, Environment.NewLine));
        if (name == "Game.exe") Thread.Sleep(60000);
    }
}
