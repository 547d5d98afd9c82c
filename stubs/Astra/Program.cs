// Stand-in for the Astra application, which the launcher installs and starts: it prints what the
// launcher hands it (each argument in brackets, the working folder, ASTRA_SMOKE_TEST) and exits 0.
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("Astra [" + string.Join("] [", args) + "] in " + Environment.CurrentDirectory +
            " ASTRA_SMOKE_TEST=" + Environment.GetEnvironmentVariable("ASTRA_SMOKE_TEST"));
        return 0;
    }
}
