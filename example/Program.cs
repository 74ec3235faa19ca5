// The start: the host's part and no more. It boots the game stand-in, which loads the plug-in as
// BepInEx does and starts a world with the local player, then hands every line of standard input
// to the game's console until the input ends.
GameHost.Boot(args);
string line;
while ((line = System.Console.ReadLine()) != null)
    GameHost.Command(line);
