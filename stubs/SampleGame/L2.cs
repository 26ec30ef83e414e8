// STAND-IN for the game client's system/L2.exe (a Lineage II client cannot be had here), not the
// game. stubs/start.sh compiles it into the sample client, so Play has a program to start: it
// prints the folder it was started in and the __COMPAT_LAYER value it was given, then exits.
using System;
using System.IO;

static class SampleGame
{
    static void Main()
    {
        Console.WriteLine("LanteNo sample game started in " + Directory.GetCurrentDirectory()
            + " with __COMPAT_LAYER=" + Environment.GetEnvironmentVariable("__COMPAT_LAYER"));
    }
}
