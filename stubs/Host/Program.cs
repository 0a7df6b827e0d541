// The start (host program, not a stand-in of a product part):
//   dotnet run --project stubs/Host -- [--red SPEC] [--blue SPEC] [--seconds N] [--seed N] [--trace] [--root DIR]
// SPEC is a comma list of units, each a blueprint Name or DatabaseID number with an optional count ("UNIT_TRIBAL_CLUB*12").
using System;
using System.Globalization;
using Landfall.TABS;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string red = null, blue = null, root = null;
            float seconds = 30f;
            int seed = 0;
            bool trace = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--red": red = Next(args, ref i); break;
                        case "--blue": blue = Next(args, ref i); break;
                        case "--seconds": seconds = float.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--seed": seed = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                        case "--root": root = Next(args, ref i); break;
                        case "--trace": trace = true; break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Host [--red SPEC] [--blue SPEC] [--seconds N] [--seed N] [--trace] [--root DIR]");
                return 2;
            }

            using (var world = new World(seed, root, Console.Out, trace))
            {
                world.LoadPlugins();
                world.WaitForPlugins();
                try
                {
                    // Both specs are read before anything is placed, so a wrong name places nothing.
                    var redUnits = world.ParseSpec(red);
                    var blueUnits = world.ParseSpec(blue);
                    foreach (var entry in redUnits) world.Place(Team.Red, entry.Key, entry.Value);
                    foreach (var entry in blueUnits) world.Place(Team.Blue, entry.Key, entry.Value);
                }
                catch (ArgumentException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 2;
                }
                world.StartBattle();
                world.RunSeconds(seconds);
                world.Report();
            }
            return 0;
        }

        private static string Next(string[] args, ref int i)
        {
            if (i + 1 >= args.Length) throw new ArgumentException(args[i] + " needs a value");
            return args[++i];
        }
    }
}
