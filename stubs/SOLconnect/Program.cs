// Stand-in for the remote-maintenance client SOLconnect.exe, an outside program that can't be had here.
// It prints the arguments the launcher started it with and exits.
using System;

namespace SOLconnect
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("SOLconnect started: " + String.Join(" ", args));
        }
    }
}
