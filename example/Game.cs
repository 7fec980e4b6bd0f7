// Plays Kerbal Space Program's part for UnknownPartSkipper, and no more:
//   dotnet run --project example -- FILE PART...
// fills the installed parts with PART..., starts the mod's main-menu addons
// and loads FILE: its VESSEL nodes as saved vessels, else FILE as a craft.
using System;
using System.Reflection;

public static class Game
{
    public static void Main(string[] args)
    {
        // args[0] is FILE; every later argument becomes an installed part.
        for (int i = 1; i < args.Length; i++)
            PartLoader.LoadedPartsList.Add(new AvailablePart { name = args[i] });
        // Addons start before anything loads, so their patches are in place when ProtoVessel or
        // LoadShip runs.
        StartMainMenuAddons();

        ConfigNode file = ConfigNode.Load(args[0]);
        ConfigNode[] vessels = file.GetNodes("VESSEL");
        if (vessels.Length > 0)
        {
            foreach (ConfigNode v in vessels)
                Console.Write(new ProtoVessel(v).loadedNode);
            return;
        }

        ShipConstruct ship = new ShipConstruct();
        ship.LoadShip(file);
        // A held load leaves a dialog open; its button number is read from standard input, counted
        // from 1.
        if (PopupDialog.openDialog != null)
            PopupDialog.Press(int.Parse(Console.ReadLine()));
        Console.Write(ship.loadedNode == null ? "Nothing loaded.\n" : ship.loadedNode.ToString());
    }

    // As KSP at the main menu: creates each addon marked Startup.MainMenu
    // in the mod's assembly and calls its Start() the way Unity does.
    public static void StartMainMenuAddons()
    {
        foreach (Type t in Assembly.Load("UnknownPartSkipper").GetTypes())
        {
            KSPAddon addon = t.GetCustomAttribute<KSPAddon>();
            if (addon == null || addon.startup != KSPAddon.Startup.MainMenu) continue;
            object instance = Activator.CreateInstance(t);
            t.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(instance, null);
        }
    }
}
