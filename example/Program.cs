/*
 * Prints a space-separated hex dump of the first argument and decodes it back, then shows the
 * licence check result with its days left, the host name and the local IPv4 addresses; with no
 * argument it prints a usage line and exits with 1.
 */
using System;
using OBDAFEN.PubVarFuncs;

namespace OBDAFEN.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: mono Example.exe <text>");
                return 1;
            }
            // Passing true puts a space between bytes, so "OBD" prints as "4F 42 44".
            string hex = vmPubVarFuncs.StringToHexString(args[0], true);
            Console.WriteLine("hex:     " + hex);
            Console.WriteLine("text:    " + vmPubVarFuncs.HexStringToString(hex));
            int dayleft;
            int legal = vmPubVarFuncs.IsLegalSoftware(out dayleft);
            Console.WriteLine("licence: " + legal + ", days left " + dayleft);
            Console.WriteLine("host:    " + vmPubVarFuncs.GetHostName());
            Console.WriteLine("IPv4:    " + string.Join(" ", vmPubVarFuncs.GetLocalIP()));
            return 0;
        }
    }
}
