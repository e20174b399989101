// Stand-in for the game that the setup installs: the real game can't be had here.
// It prints the folder it was started in and exits.
using System;
using System.IO;

static class NeonFuryFPGA {
    static void Main() {
        Console.WriteLine("NeonFuryFPGA started in " + Directory.GetCurrentDirectory());
    }
}
