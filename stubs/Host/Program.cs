// The start (host program, not a stand-in of a product part):
//   dotnet run --project stubs/Host -- [--red SPEC] [--blue SPEC] [--seconds N] [--seed N] [--trace] [--root DIR]
//                                       [--setting KEY=OPTION[@SECONDS]]
// SPEC is a comma list of units, each a blueprint Name or DatabaseID number with an optional count ("UNIT_TRIBAL_CLUB*12")
// and an optional spot, the ground point x:z (m) where the player puts it ("Mothra Larva 1961@0:600"); others go in rows.
// --setting chooses option number OPTION of the gameplay settings row KEY in the settings menu, SECONDS into the battle
// (0 if not given).
using System;
using System.Globalization;
using Landfall.TABS;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string red = null, blue = null, root = null, setting = null;
            float seconds = 30f, settingAt = 0f;
            int option = 0;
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
                        case "--setting":
                            string[] choice = Next(args, ref i).Split('=', '@');
                            if (choice.Length < 2 || choice.Length > 3) throw new ArgumentException("--setting needs KEY=OPTION[@SECONDS]");
                            setting = choice[0].Trim();
                            option = int.Parse(choice[1], CultureInfo.InvariantCulture);
                            if (choice.Length == 3) settingAt = float.Parse(choice[2], CultureInfo.InvariantCulture);
                            break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Host [--red SPEC] [--blue SPEC] [--seconds N] [--seed N] [--trace] [--root DIR] [--setting KEY=OPTION[@SECONDS]]");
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
                    if (setting != null && (option < 0 || option >= world.FindSetting(setting).options.Length))
                        throw new ArgumentException("setting " + setting + " has no option " + option);
                    world.Place(Team.Red, red);
                    world.Place(Team.Blue, blue);
                }
                catch (ArgumentException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 2;
                }
                world.StartBattle();
                if (setting != null)
                {
                    float before = Math.Min(Math.Max(settingAt, 0f), seconds);
                    world.RunSeconds(before);
                    world.ChooseSetting(setting, option);
                    seconds -= before;
                }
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
