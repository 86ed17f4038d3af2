/*
 * Checks the labels that Esp.drawn holds after each world step, for build priorities and for
 * chests.
 */
using System.Linq;
using AeroLTPlus.Core;
using Aerolt.Classes;
using Xunit;

namespace AeroLTPlus.Tests
{
    public class EspTests
    {
        static string[] Labels => Esp.drawn.Select(draw => draw.label).ToArray();

        [Fact]
        public void NeededHighPriorityItemIsStarredUntilItsGoalIsMet()
        {
            using var host = new Host();
            Assert.Contains("Build priorities ready in Aerolt ESP.", host.Log.ToString());
            // An active build with two high-priority items, each needing one.
            host.Plugin.State.UpdateBuilds(library => library.Add(new BuildSpec
            {
                Name = "Star",
                Items = [new BuildItem { Id = "Syringe", Target = 1, Priority = "high" }, new BuildItem { Id = "Clover", Target = 1, Priority = "high" }]
            }, true));
            host.World.Step();
            // Both sit far from the crosshair: only the priority check lets them show.
            Assert.Contains("★ Soldier's Syringe", Labels);
            Assert.Contains("Printer: ★ 57 Leaf Clover", Labels);

            // One Syringe meets its goal of 1, so the far-off item loses its label altogether.
            host.World.Give("Syringe", 1);
            host.World.Step();
            Assert.DoesNotContain(Labels, label => label.Contains("Syringe"));
            // Once the view turns toward it, the Syringe shows again through the ordinary check,
            // plain and without the star.
            host.World.SetView(36.87f, 0);
            host.World.Step();
            Assert.Contains("Soldier's Syringe", Labels);
        }

        [Fact]
        public void ChestWithNoKnownItemGetsAPlainMarkerInTheChestColour()
        {
            using var host = new Host();
            var marker = Assert.Single(Esp.drawn, draw => draw.label.StartsWith("Chest"));
            // A chest with no known item gets its price in the label and the colour Aerolt uses
            // for chests.
            Assert.Equal("Chest ($25)", marker.label);
            Assert.Equal(Aerolt.Helpers.Colors.GetColor("Chest"), marker.color);
        }
    }
}
