// Stand-in for the DHCP server program (OpenDHCP.exe) that BootLoader starts while it serves the
// boot loader: a host program that is not rebuilt here. It stays up until it is killed, and
// hands out no addresses (the drive stand-ins have theirs).
using System;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("DHCP server stand-in running: " + string.Join(" ", args));
        Thread.Sleep(Timeout.Infinite);
    }
}
