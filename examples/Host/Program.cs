using System;
using System.IO;
using SelroTra.DropItemEverywhere.Host;

// Plays a player's actions, one per line of standard input, against the plugin loaded into a small
// level. The config folder is new for each run, so every run starts from the default settings.
var configDir = Directory.CreateTempSubdirectory("DropItemEverywhere-").FullName;
var game = new HostGame(configDir, Console.Out);
string line;
while ((line = Console.In.ReadLine()) != null)
{
    game.Run(line);
}
