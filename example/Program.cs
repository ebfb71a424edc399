// The example's start: sets the content server's JSON and the data folder from the arguments, starts
// the app and reads commands, one a line, from standard input, with one frame after each.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- JSON_URL DATA_FOLDER");
    return 1;
}
CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
Application.persistentDataPath = Directory.CreateDirectory(args[1]).FullName;
Scenes.Start(args[0]);
Console.WriteLine(Commands.Usage);
string line;
while ((line = Console.ReadLine()) != null)
    Commands.Run(line);
return 0;
