// One short caller of the library: connects to a reader (the reader stand-in in stubs/, say),
// prints a few settings, the tags in the field and the statistics, and disconnects.
using System;
using nsLanneVel;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly four arguments are needed. Any other count prints the usage and exits with 2,
        // which is kept apart from 1, the code for a failure after start-up.
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: Example.exe <address> <port> <user> <password>");
            return 2;
        }

        clsReader reader = new clsReader();
        try
        {
            // The port goes through int.Parse, so a port that is not a number throws a
            // FormatException. The catch below turns that into exit code 1, as it does for any
            // failing reader call.
            reader.ConnectAndLogin(args[0], int.Parse(args[1]), args[2], args[3]);
            Console.WriteLine("ReaderName: " + reader.SendReceive("Get ReaderName", false));
            Console.WriteLine("ReaderType: " + reader.ReaderType);
            Console.WriteLine("IPAddress:  " + reader.IPAddress);

            TagInfo[] tags;
            // The loop below is bounded by the count this call returns, not by the length of tags.
            int count = AlienUtils.ParseTagList(reader.TagList, out tags);
            Console.WriteLine(count + " tag(s) in the field:");
            for (int i = 0; i < count; i++)
            {
                Console.WriteLine("  " + tags[i].TagID + "  antenna " + tags[i].Antenna + "  count " + tags[i].ReadCount);
            }

            Console.WriteLine("Statistics:");
            foreach (AlienStatistics stats in reader.GetStatistics())
            {
                Console.WriteLine("  " + stats.Name + ": reads " + stats.ReadCount + ", writes " + stats.WriteCount +
                    ", locks " + stats.LockCount + ", kills " + stats.KillCount);
            }

            reader.Disconnect();
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Failed: " + e.Message);
            return 1;
        }
    }
}
