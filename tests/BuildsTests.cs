/*
 * Drives the build planner through its menu page. Page starts a host, opens the Builds tab,
 * creates a new build and adds rows in the order the names are given. Fields are then found by
 * their label text and filled through the control that follows the label. Results are checked on
 * the page text, on the files in the data folder and on the build library in the plug-in's state,
 * which a restart rebuilds from builds.json.
 */
using System.IO;
using System.Linq;
using Aerolt.API;
using Xunit;

namespace AeroLTPlus.Tests
{
    public class BuildsTests
    {
        /// <summary>Starts the plug-in, opens the Builds tab and creates a build with the named catalog items.</summary>
        static Host Page(params string[] items)
        {
            var host = new Host();
            AeroltAPI.OpenMenu();
            host.World.Click(host.World.Find("(Builds)"));
            host.World.Click(host.World.Find("(New)"));
            // Each Add button is searched for from the item's name onward, so rows are added in
            // the order the names are passed.
            foreach (var item in items) host.World.Click(host.World.Find("(Add)", host.World.Find(item)));
            return host;
        }

        /// <summary>
        /// The search for the label starts at after: zero finds the first row's field, and a later
        /// row's position reaches that row's field.
        /// </summary>
        static void Type(Host host, string label, string text, int after = 0) => host.World.Type(host.World.Find(label, after) + 1, text);

        [Fact]
        public void ABuildCreatedEditedAndSavedOnThePageIsInBuildsJson()
        {
            using var host = Page("Brilliant Behemoth");
            Type(host, "Name", "Glass cannon");
            host.World.Pick(host.World.Find("Survivor") + 1, 2);
            Type(host, "Description", "Crit");
            host.World.Click(host.World.Find("(Save edits)"));

            var file = File.ReadAllText(host.DataFile("builds.json"));
            foreach (var text in new[] { "\"name\": \"Glass cannon\"", "\"survivor\": \"CommandoBody\"", "\"description\": \"Crit\"", "\"itemId\": \"Behemoth\"" })
                Assert.Contains(text, file);
            // Turning the planner off hides the library from the menu, and the restart then shows
            // that the saved build came back from disk.
            host.World.Toggle(host.World.Find("Enable Build Planner"));
            Assert.DoesNotContain("Library", host.World.Menu());
            host.Restart();
            Assert.Equal("Glass cannon", Assert.Single(host.Plugin.State.Builds.Builds).Build.Name);
        }

        [Fact]
        public void TheTrackerShowsProgressOfGivenItemsAndTheirAlternativesWithinAFrame()
        {
            using var host = Page("Brilliant Behemoth");
            Type(host, "Goal", "3");
            Type(host, "Alternative IDs", "Syringe");
            // Each change needs a step before the page shows it. Two of the three counted items
            // leave one still needed.
            host.World.Give("Behemoth", 2); host.World.Step();
            Assert.Contains("2 / 3 · Need 1", host.World.Menu());
            Assert.Contains("Finite goals completed: 0/1", host.World.Menu());
            // The Syringe counts toward the Behemoth row because it is listed as that row's
            // alternative, which completes the only finite goal.
            host.World.Give("Syringe", 1); host.World.Step();
            Assert.Contains("3 / 3 · Complete", host.World.Menu());
            Assert.Contains("Finite goals completed: 1/1", host.World.Menu());

            // With tracking off, the page shows the unavailable notice and a dash in place of a
            // count.
            host.World.Toggle(host.World.Find("Enable item tracking")); host.World.Step();
            Assert.Contains("Inventory unavailable in this view.", host.World.Menu());
            Assert.Contains(". —", host.World.Menu());
        }

        [Theory]
        [InlineData("Goal", "0", "Goal must be 1–9999 or ∞.")]
        [InlineData("Acquisition order", "0", "Order must be 1–9999.")]
        [InlineData("Alternative IDs", "Clover", "Duplicate item ID: Clover.")]
        [InlineData("Alternative IDs", "a,b,c,d,e,f,g,h,i", "At most eight alternatives.")]
        public void ARefusedRowValueShowsItsMessageAndKeepsTheOldValue(string field, string input, string message)
        {
            // Clover is the second row's id, so using it as an alternative is a duplicate. The
            // nine-letter list is one over the limit of eight.
            using var host = Page("Brilliant Behemoth", "57 Leaf Clover");
            Type(host, "Alternative IDs", "Syringe");
            Type(host, field, input);
            Assert.Contains(message, host.World.Menu());
            host.World.Click(host.World.Find("(Save edits)"));
            var row = host.Plugin.State.Builds.Builds[0].Build.Items[0];
            // The first row keeps what it had before the refused value: a goal of 1, no order and
            // its one alternative.
            Assert.Equal(("Behemoth", 1, null, "Syringe"), (row.Id, row.Target, row.Order, string.Join(",", row.Alternatives)));
        }

        [Fact]
        public void GoalsAcceptInfinityAndRowsSortByTheirOrderOnceSaved()
        {
            using var host = Page("Brilliant Behemoth", "57 Leaf Clover");
            Assert.True(host.World.Find("Brilliant Behemoth") < host.World.Find("57 Leaf Clover"));
            Type(host, "Goal", "∞");
            // The search for the order field starts at the Clover row, so order 1 is set on the
            // second row.
            Type(host, "Acquisition order", "1", host.World.Find("57 Leaf Clover"));
            host.World.Click(host.World.Find("(Save edits)"));
            Assert.True(host.World.Find("57 Leaf Clover") < host.World.Find("Brilliant Behemoth"));
            Assert.Contains("0 / ∞ · Unlimited", host.World.Menu());
            var items = host.Plugin.State.Builds.Builds[0].Build.Items;
            // The stored list keeps the add order: the first entry holds the ∞ goal as a null
            // target and the second holds order 1, while the page lists Clover first.
            Assert.Equal((null, 1), (items[0].Target, items[1].Order));
        }

        [Fact]
        public void ABuildExportedToAFileImportsBackThroughThePreviewUnchanged()
        {
            using var host = Page("Brilliant Behemoth", "57 Leaf Clover");
            Type(host, "Alternative IDs", "Syringe");
            Type(host, "Acquisition order", "2");
            host.World.Pick(host.World.Find("<Normal>"), 3);
            Type(host, "Description", "Crit");
            host.World.Click(host.World.Find("(Save edits)"));
            host.World.Click(host.World.Find("(Export to File)"));
            Assert.True(File.Exists(host.DataFile("transfers/build.json")));

            host.World.Click(host.World.Find("(Import from File)"));
            Assert.Contains("New build · Any survivor · 2", host.World.Menu());
            host.World.Click(host.World.Find("(Import and activate)"));
            var builds = host.Plugin.State.Builds;
            Assert.Equal(2, builds.Builds.Count);
            Assert.Equal(builds.Builds[1].Id, builds.ActiveId);
            // The import becomes a second build, is made active and exports identically to the
            // first.
            Assert.Equal(builds.Builds[0].Build.Export(), builds.Builds[1].Build.Export());
        }

        [Fact]
        public void TheExchangeRefusesAnExistingFileAWrongExtensionAndInvalidJson()
        {
            using var host = Page();
            host.World.Click(host.World.Find("(Export to File)"));
            var written = File.ReadAllText(host.DataFile("transfers/build.json"));
            Type(host, "Name", "Changed");
            host.World.Click(host.World.Find("(Export to File)"));
            Assert.Contains("That file exists. Choose a new name.", host.World.Menu());
            Assert.Equal(written, File.ReadAllText(host.DataFile("transfers/build.json")));

            Type(host, "JSON file path", "build.txt");
            host.World.Click(host.World.Find("(Export to File)"));
            Assert.Contains("Select a .json file.", host.World.Menu());

            // One document gives schemaVersion as a string and the other repeats name. Both are
            // refused before any preview appears.
            foreach (var (json, reason) in new[] { ("{\"schemaVersion\":\"1\",\"name\":\"A\",\"items\":[]}", "Invalid JSON type for schemaVersion"), ("{\"schemaVersion\":1,\"name\":\"A\",\"name\":\"B\",\"items\":[]}", "Duplicate JSON property") })
            {
                host.World.Type(host.World.Find("JSON exchange") + 1, json);
                host.World.Click(host.World.Find("(Import JSON)"));
                Assert.Contains("Invalid build JSON. " + reason, host.World.Menu());
                Assert.DoesNotContain("Import preview", host.World.Menu());
            }
            Assert.Single(host.Plugin.State.Builds.Builds);
        }
    }
}
