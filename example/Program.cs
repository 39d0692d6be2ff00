// The start. The host loads this plug-in; this program does the host's part and no more: it boots
// the stand-in's world with the plug-in loaded as the mod loader does, then runs one frame for
// each line typed (keys held, "wheel 1", "look NAME", "walk X Z", "wait N", "click TEXT [N]",
// "text TEXT") and prints what the player sees after it; when the input ends the player is saved.
Host.Boot(typeof(Leash.Plugin));
string line;
while ((line = System.Console.ReadLine()) != null)
    System.Console.Write(Host.Frame(line));
Host.Save();
