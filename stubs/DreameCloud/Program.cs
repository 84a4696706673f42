// Runs the stand-in for the Dreame cloud (StandInCloud) from the console, for the example:
//   dotnet run --project stubs/DreameCloud -- <httpPort> [accountFile]
// then type "set <did> <siid.piid> <value>" to change a robot property, or "quit".
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace DreameStandIn {

    internal static class Program {

        private static int Main(string[] args) {
            if (args.Length < 1 || !int.TryParse(args[0], out int port)) {
                Console.WriteLine("usage: DreameCloud <httpPort> [accountFile]");
                return 1;
            }
            var file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "account.json");
            using (var cloud = new StandInCloud(file, port)) {
                cloud.onConsole = Console.WriteLine;
                cloud.Start();
                Console.WriteLine("commands: set <did> <siid.piid> <value> | quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
                    var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 4 && parts[0] == "set") {
                        cloud.set(parts[1], parts[2], int.TryParse(parts[3], out int number) ? new JValue(number) : new JValue(parts[3]));
                    } else if (parts.Length > 0) {
                        Console.WriteLine("commands: set <did> <siid.piid> <value> | quit");
                    }
                }
            }
            return 0;
        }
    }
}
