// Starts the host: `dotnet run --project host -- [--data DIR] [--storage DIR] [--base-url URL]`, then
// one command a line from standard input (see Host).
using System;

string data = "data", storage = null, baseUrl = null;
for (int i = 0; i + 1 < args.Length; i += 2) {
    switch (args[i]) {
        case "--data": data = args[i + 1]; break;
        case "--storage": storage = args[i + 1]; break;
        case "--base-url": baseUrl = args[i + 1]; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}
var host = Host.Start(data, storage, baseUrl);
Console.Write(host.LastLog + host.Show());
string line;
while ((line = Console.ReadLine()) != null) {
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    Console.Write(host.Run(line));
}
return 0;
