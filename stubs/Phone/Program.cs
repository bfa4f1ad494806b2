// The phone program: starts SpeedyText on the stand-in phone at /Views/MainPage.xaml, or at the URI given (as a
// pinned tile does), then reads one command a line and prints the screen after each.
using System;
using WindowsPhone;

namespace Phone
{
    public static class Program
    {
        private const string Commands = "commands: tap <name or text> | item <list> <number> [<name or text>] | type <text box> <text> | "
            + "pick <name> <number> | back | start | resume [tombstoned] | tile <title or number> | quit";

        public static void Main(string[] args)
        {
            Device phone = new Device(() => new SpeedyText.App());
            phone.Launch(args.Length > 0 ? args[0] : "/Views/MainPage.xaml");
            Console.WriteLine(phone.Screen());

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(' ', 2);
                string rest = words.Length > 1 ? words[1] : "";
                try
                {
                    switch (words[0])
                    {
                        case "tap": phone.Tap(rest); break;
                        case "item":
                            string[] item = rest.Split(' ', 3);
                            phone.TapItem(item[0], int.Parse(item[1]), item.Length > 2 ? item[2] : null);
                            break;
                        case "type":
                            string[] typed = rest.Split(' ', 2);
                            phone.Type(typed[0], typed.Length > 1 ? typed[1] : "");
                            break;
                        case "pick":
                            int space = rest.LastIndexOf(' ');
                            phone.Pick(rest.Substring(0, space), rest.Substring(space + 1));
                            break;
                        case "back": phone.Back(); break;
                        case "start": phone.Start(); break;
                        case "resume": phone.Resume(rest == "tombstoned"); break;
                        case "tile": phone.TapTile(rest); break;
                        default:
                            Console.WriteLine(Commands);
                            continue;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.GetBaseException().Message);
                }
                Console.WriteLine(phone.Screen());
            }
            phone.Quit();
        }
    }
}
