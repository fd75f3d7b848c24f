// Stand-in for the Java runtime's bin/java, which the launcher updater starts with the launcher jar.
// It runs no Java: it checks that it was called as `-jar <existing file>` and prints the arguments
// it got, each quoted, on one line. It is a .NET exe so that Mono starts it from the unpacked
// runtime zip, which keeps no run bit.
using System;
using System.IO;
using System.Linq;

namespace Java
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "-jar" || !File.Exists(args[1]))
            {
                Console.Error.WriteLine("java: expected -jar <existing file>, got: " + string.Join(" ", args));
                return 1;
            }
            Console.WriteLine("java " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")));
            return 0;
        }
    }
}
