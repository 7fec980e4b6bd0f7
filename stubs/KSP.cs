// Stand-in of Kerbal Space Program for running UnknownPartSkipper without the
// game: the addon attribute, the installed parts, the ship-loading methods the
// mod patches, the popup dialog and screen messages. Only what the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Kept on the class so that the host finds the addon and when to start it.
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        MainMenu
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public class AvailablePart
{
    public string name;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();

    public static AvailablePart getPartInfoByName(string partname)
    {
        return LoadedPartsList.Find(p => p.name == partname);
    }
}

// The loading methods: each keeps the node it was handed in loadedNode.
// NoInlining keeps a caller from bypassing the patch on these tiny bodies.
public class ShipConstruct
{
    public ConfigNode loadedNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadShip(ConfigNode root)
    {
        loadedNode = root;
        return true;
    }
}

public static class ShipConstruction
{
    public static ConfigNode loadedNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadShip(ConfigNode root)
    {
        loadedNode = root;
    }
}

public class EditorLogic
{
    public static ConfigNode loadedNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadShip(ConfigNode root)
    {
        loadedNode = root;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadShipFromFile(ConfigNode root)
    {
        loadedNode = root;
    }
}

public static class ShipTemplate
{
    public static ConfigNode loadedNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadShipNode(ConfigNode root)
    {
        loadedNode = root;
    }
}

public class ProtoVessel
{
    public ConfigNode loadedNode;

    public ProtoVessel(ConfigNode node)
    {
        loadedNode = node;
    }
}

public delegate void Callback();

public class DialogGUIBase
{
}

public class DialogGUIButton : DialogGUIBase
{
    public string text;
    public Callback onOptionSelected;
    public bool dismissOnSelect;

    public DialogGUIButton(string text, Callback onOptionSelected, bool dismissOnSelect)
    {
        this.text = text;
        this.onOptionSelected = onOptionSelected;
        this.dismissOnSelect = dismissOnSelect;
    }
}

public class UISkinDef
{
}

public static class HighLogic
{
    public static UISkinDef UISkin = new UISkinDef();
}

public class MultiOptionDialog
{
    public string name;
    public string message;
    public string title;
    public DialogGUIBase[] Options;

    public MultiOptionDialog(string name, string message, string title,
                             UISkinDef skin, params DialogGUIBase[] options)
    {
        this.name = name;
        this.message = message;
        this.title = title;
        Options = options;
    }
}

// Writes the dialog to the console and keeps it open until the host presses
// one of its numbered buttons.
public class PopupDialog
{
    public static MultiOptionDialog openDialog;

    public static void SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax,
                                        MultiOptionDialog dialog, bool persistAcrossScenes,
                                        UISkinDef skin, bool isModal, string titleExtras)
    {
        // Ignores layout and skin and prints instead; the game draws the dialog on screen.
        openDialog = dialog;
        Console.WriteLine("== " + dialog.title + " ==\n" + dialog.message);
        for (int i = 0; i < dialog.Options.Length; i++)
            Console.WriteLine("  " + (i + 1) + ") " + ((DialogGUIButton)dialog.Options[i]).text);
    }

    // Presses button number (from 1) of the open dialog.
    public static void Press(int number)
    {
        DialogGUIButton button = (DialogGUIButton)openDialog.Options[number - 1];
        if (button.dismissOnSelect) openDialog = null;
        button.onOptionSelected();
    }
}

public enum ScreenMessageStyle
{
    UPPER_LEFT
}

public static class ScreenMessages
{
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // Duration and style are ignored; the game shows the text on screen.
        Console.WriteLine("[screen] " + message);
    }
}
