/*
 * Checks the mod as the example runs it: once its main-menu addons start, each stub loading method
 * is patched, an all-known craft loads as given, a craft with unknown parts waits for the popup,
 * and a saved vessel is cleaned without one.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace UnknownPartSkipper.Tests
{
    // Bootstrap is started once, as the example starts it at the main menu.
    public class BootstrapTests
    {
        /// <summary>
        /// With only core installed, ghost_2 and ghost_3 are unknown: two parts under one name, and
        /// core_1's link to ghost_2 must go.
        /// </summary>
        private const string Craft =
            "PART\n{\n\tpart = core_1\n\tlink = ghost_2\n}\n" +
            "PART\n{\n\tpart = ghost_2\n}\nPART\n{\n\tpart = ghost_3\n}\n";

        /// <summary>
        /// A static constructor runs once, before the first test here, so the addons start once per
        /// test run.
        /// </summary>
        static BootstrapTests()
        {
            Game.StartMainMenuAddons();
        }

        [Fact]
        public void PatchesEveryLoadingMethod()
        {
            // Constructors are named .ctor, hence ProtoVessel..ctor; the ordinal sort makes the
            // check independent of patch order.
            string[] patched = Harmony.GetAllPatchedMethods()
                .Select(m => m.DeclaringType.Name + "." + m.Name)
                .OrderBy(n => n, StringComparer.Ordinal).ToArray();

            Assert.Equal(new[] { "EditorLogic.LoadShip", "EditorLogic.LoadShipFromFile",
                "ProtoVessel..ctor", "ShipConstruct.LoadShip", "ShipConstruction.LoadShip",
                "ShipTemplate.LoadShipNode" }, patched);
        }

        [Fact]
        public void AllKnownCraftLoadsUntouchedWithoutDialog()
        {
            CraftCleanerTests.Install("core", "ghost");
            ConfigNode craft = ConfigNode.Parse(Craft);
            ShipConstruct ship = new ShipConstruct();

            Assert.True(ship.LoadShip(craft));
            Assert.Null(PopupDialog.openDialog);
            Assert.Equal(Craft, ship.loadedNode.ToString());
        }

        [Fact]
        public void UnknownPartHoldsLoadUntilDialogIsAnswered()
        {
            CraftCleanerTests.Install("core");
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            ConfigNode craft = ConfigNode.Parse(Craft);
            ShipConstruct ship = new ShipConstruct();

            // The stub body would set loadedNode and return true, so false with a null node means
            // that body never ran.
            Assert.False(ship.LoadShip(craft));
            Assert.Null(ship.loadedNode);
            MultiOptionDialog dialog = PopupDialog.openDialog;
            Assert.Equal("Loading Failed — Unknown Parts", dialog.title);
            Assert.Single(dialog.message.Split('\n'), l => l.Contains("ghost"));

            PopupDialog.Press(1); // OK
            Assert.Null(PopupDialog.openDialog);
            Assert.Null(ship.loadedNode);

            ship.LoadShip(craft);
            PopupDialog.Press(2); // Load Without Unknown Parts Anyway
            Assert.Equal("PART\n{\n\tpart = core_1\n}\n", ship.loadedNode.ToString());
            // The count is of parts, ghost_2 and ghost_3, not of names.
            Assert.Contains("[UnknownPartSkipper] Loaded without 2 unknown part(s).",
                output.ToString());
        }

        [Fact]
        public void SavedVesselIsCleanedWithoutDialog()
        {
            CraftCleanerTests.Install("core");
            ConfigNode vessel = ConfigNode.Parse(
                "root = 1\nPART\n{\n\tname = ghost\n}\nPART\n{\n\tname = core\n}\n");

            ProtoVessel pv = new ProtoVessel(vessel);

            Assert.Null(PopupDialog.openDialog);
            // Removing ghost at index 0 moves core from index 1 to 0, so root goes from 1 to 0.
            Assert.Equal("root = 0\nPART\n{\n\tname = core\n}\n", pv.loadedNode.ToString());
        }
    }
}
