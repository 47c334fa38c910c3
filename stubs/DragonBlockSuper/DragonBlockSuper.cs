// Stand-in for the client that the launcher starts: the real client is another program, not in
// this repository. It only shows that it ran, and from which folder.
using System;
using System.IO;

internal static class DragonBlockSuper
{
    private static void Main()
    {
        // The launcher sets the working directory to the unpacked image.
        Console.WriteLine("DragonBlockSuper a démarré dans " + Directory.GetCurrentDirectory());
    }
}
