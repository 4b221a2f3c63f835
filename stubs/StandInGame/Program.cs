// The stand-in game program: builds the stand-in world, loads the plug-ins beside it as BepInEx
// does, then plays the player's commands, one a line, until "quit" or the end of input.
using System;
using StandInGame;

World.Start(args);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string answer = World.Execute(line);
    if (answer.Length > 0) { Console.WriteLine(answer); }
}
