/*
 * Runs CraftCleaner directly on nodes parsed from text, with PartLoader holding only the names
 * each test installs. Craft PARTs carry part = name_id and point at each other by that id; vessel
 * PARTs carry name and point at parents and the root by position among the PART nodes.
 */
using Xunit;

// PartLoader and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnknownPartSkipper.Tests
{
    public class CraftCleanerTests
    {
        /// <summary>
        /// With core, tank and odd_part installed, ghost_3 and ghost_4 are the unknown parts;
        /// odd_part, installed under its full value, is expected to count as known.
        /// </summary>
        private const string Craft = @"
PART
{
	part = core_1
	link = tank_2
	link = ghost_3
	attN = bottom, tank_2
	srfN = srfAttach, ghost_3
}
PART
{
	part = tank_2
	sym = ghost_4
	attached_to = ghost_3
}
PART
{
	part = ghost_3
}
PART
{
	part = ghost_4
}
PART
{
	part = odd_part
}";

        /// <summary>
        /// Clears first so each test, here or in BootstrapTests, sees only the names it passes.
        /// </summary>
        internal static void Install(params string[] names)
        {
            PartLoader.LoadedPartsList.Clear();
            foreach (string n in names)
                PartLoader.LoadedPartsList.Add(new AvailablePart { name = n });
        }

        [Fact]
        public void CraftListsUnknownPartOnceAndCleanScrubsEveryReference()
        {
            Install("core", "tank", "odd_part");
            ConfigNode craft = ConfigNode.Parse(Craft);

            Assert.Equal(new[] { "ghost" }, CraftCleaner.FindUnknownParts(craft));
            Assert.Equal(2, CraftCleaner.Clean(craft));

            ConfigNode[] parts = craft.GetNodes("PART");
            Assert.Equal(3, parts.Length);
            // The link and sym to removed parts go, an attached_to or srfN pointing at one becomes
            // -1, and references to kept parts stay.
            Assert.Equal(new[] { "tank_2" }, parts[0].GetValues("link"));
            Assert.Equal("bottom, tank_2", parts[0].GetValue("attN"));
            Assert.Equal("srfAttach, -1", parts[0].GetValue("srfN"));
            Assert.Empty(parts[1].GetValues("sym"));
            Assert.Equal("-1", parts[1].GetValue("attached_to"));
        }

        [Fact]
        public void VesselRenumbersParentsAndRoot()
        {
            Install("core", "tank");
            ConfigNode vessel = ConfigNode.Parse(@"
root = 2
PART
{
	name = ghost
	cid = 30
	parent = 2
}
PART
{
	name = tank
	cid = 20
	parent = 0
}
PART
{
	name = core
	cid = 10
	parent = -1
}");

            // ghost at index 0 is removed; tank, whose parent it was, takes ghost's parent 2
            // (core), and with one part gone that becomes 1, as does root.
            Assert.Equal(1, CraftCleaner.Clean(vessel));

            ConfigNode[] parts = vessel.GetNodes("PART");
            Assert.Equal("1", vessel.GetValue("root"));
            Assert.Equal("tank", parts[0].GetValue("name"));
            Assert.Equal("1", parts[0].GetValue("parent"));
            Assert.Equal("-1", parts[1].GetValue("parent"));

            // A removed root: the first part kept takes its place.
            vessel = ConfigNode.Parse(
                "root = 0\nPART\n{\n\tname = ghost\n\tparent = -1\n}\n" +
                "PART\n{\n\tname = core\n\tparent = 0\n}\nPART\n{\n\tname = tank\n\tparent = 1\n}\n");

            // Here ghost is the root with parent -1: core takes -1, tank's parent 1 shifts to 0,
            // and root stays 0.
            Assert.Equal(1, CraftCleaner.Clean(vessel));

            parts = vessel.GetNodes("PART");
            Assert.Equal("0", vessel.GetValue("root"));
            Assert.Equal("-1", parts[0].GetValue("parent"));
            Assert.Equal("0", parts[1].GetValue("parent"));
        }

        [Fact]
        public void NothingIsUnknownWhileNoPartsAreLoaded()
        {
            Install();
            ConfigNode craft = ConfigNode.Parse(Craft);

            // An empty PartLoader makes no part unknown, so all five PARTs stay.
            Assert.Empty(CraftCleaner.FindUnknownParts(craft));
            Assert.Equal(0, CraftCleaner.Clean(craft));
            Assert.Equal(5, craft.GetNodes("PART").Length);
        }

        [Fact]
        public void PartWithNeitherPartNorNameIsLeftAlone()
        {
            Install("core");
            ConfigNode craft = ConfigNode.Parse("PART\n{\n\tlink = ghost_3\n}\n");

            Assert.Empty(CraftCleaner.FindUnknownParts(craft));
            Assert.Equal(0, CraftCleaner.Clean(craft));
            Assert.Single(craft.GetNodes("PART"));
        }
    }
}
