/*
 * Runs the example program end to end on a scripted stdin: mount, pedal, radio controls, dismount.
 * The checks read the state lines it prints.
 */
using System.IO;
using Xunit;

namespace ValheimBikeMod.Tests
{
    public class RideTests : BikeTest
    {
        [Fact]
        public void RideThroughTheExample_MountPedalRadioAndGetOff()
        {
            // One command per line: use the bike, hold W for 120 frames, then single-frame presses
            // of N, RightBracket, B and E.
            var input = new StringReader("use\nhold W 120\nhold N 1\nhold RightBracket 1\nhold B 1\nhold E 1\n");
            System.Console.SetIn(input);
            Example.Program.Main(new[] { Path.Combine(Root, "example") });
            string[] lines = Log.ToString().Split('\n');
            // State(i) returns the i-th logged line that starts with "frame ".
            string State(int i) => System.Array.FindAll(lines, l => l.StartsWith("frame "))[i];

            Assert.Contains(lines, l => l == "interact: True");
            Assert.Contains("attached True", State(0));
            Assert.Contains("radio radio_track1 vol 0.5 playing True", State(0));
            Assert.Contains("bike (0.00, 0.00, 1", State(1));          // rode forward from z = 2
            Assert.Contains("speed 12.00 pedal 1", State(1));
            Assert.Contains("pedalSound bike_pedalling", State(1));
            Assert.Contains("radio radio_track2 vol 0.5 playing True", State(2));
            Assert.Contains("vol 0.6", State(3));
            Assert.Contains("playing False", State(4));
            Assert.Contains("attached False", State(5));
            Assert.Contains("pedalSound - radio", State(5));
        }
    }
}
