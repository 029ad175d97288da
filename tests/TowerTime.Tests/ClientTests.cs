/*
 * Runs the client through the player's commands: the start menu, a New Tower, the shipped Demo and
 * Sample, saving, continuing, renaming and deleting slots, settings kept over a restart, camera
 * limits and quitting. Most checks read the text screen dump, and Camera pulls numbers from its
 * camera line. The rest read the world from the running Bootstrap.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TowerTime.Client;
using TowerTime.SimCore.Core;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>The client's jobs, run through the player's own start.</summary>
    [Collection("Player")]
    public class ClientTests
    {
        static string Sprites(string screen) => screen.Substring(screen.IndexOf("-- sprites:"));

        /// <summary>
        /// Group 1 is the camera's x, 2 its y and 3 its size. The float is cut toward zero, so
        /// "camera at 12.7,-3.2 size 20" gives 12 for group 1 and -3 for group 2.
        /// </summary>
        static int Camera(string screen, int group) =>
            (int)float.Parse(Regex.Match(screen, @"camera at (-?[\d.]+),(-?[\d.]+) size ([\d.]+)").Groups[group].Value);

        [Fact]
        public void MenuOpensAndAMissingDataFileIsNamed()
        {
            var p = new PlayerDriver();
            string menu = p.Screen();
            Assert.Contains("New Tower", menu);
            Assert.Contains("Demo — 3★ mixed-use", menu);
            // The sprite count may land either in what the command printed or in the player's log,
            // so both are searched.
            Assert.Contains("sprites=64", p.Do("press New Tower") + p.Log);

            string res = Path.Combine(p.Data, "res");
            Directory.CreateDirectory(Path.Combine(res, "TowerTimeData"));
            // Only the sprite database and facilities.json are copied, so balance.json is missing
            // and the player must name the data files it lacks.
            File.Copy(Path.Combine(ClientResources, "SpriteDatabase.asset.json"), Path.Combine(res, "SpriteDatabase.asset.json"));
            File.Copy(Path.Combine(ClientResources, "TowerTimeData", "facilities.json"), Path.Combine(res, "TowerTimeData", "facilities.json"));
            var broken = new PlayerDriver(resources: res);
            Assert.Contains("Missing Resources/TowerTimeData/{facilities,balance}.json.", broken.Screen());
        }

        static string ClientResources
        {
            get
            {
                // Walks up the parent directories from the test binaries until one holds the
                // client's project folder.
                var d = new DirectoryInfo(System.AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(d.FullName, "001_TowerTimeClient"))) d = d.Parent;
                return Path.Combine(d.FullName, "001_TowerTimeClient", "Resources");
            }
        }

        [Fact]
        public void NewTowerPlaysAndTheRenderersFollowTheClock()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower", "frames 2");
            Assert.True(PlayerDriver.Boot.IsPlaying);
            var world = PlayerDriver.Boot.World;
            Assert.Equal(1_000_000, world.Economy.Funds);
            string day = p.Screen();
            Assert.Contains("$1,000,000", day);
            Assert.Contains("~Sky x1", day);
            Assert.DoesNotContain("~Stars", day);
            // Two thirds of a day ahead moves the clock into the night, and two frames let the
            // renderer switch from sky to stars.
            world.Run(SimTime.TicksPerDay * 2 / 3);
            string night = p.Do("frames 2", "screen");
            Assert.Contains("~Stars", night);
        }

        [Fact]
        public void DemoAndSampleBuildAndShowTheirTowers()
        {
            var p = new PlayerDriver();
            string sample = p.Do("press Sample", "frames 2", "screen");
            Assert.DoesNotContain("Can't", p.Log.ToString());
            Assert.Contains("fac.office x72", sample);
            Assert.Contains("elevator.standard.cab x12", sample);
            Assert.Contains("fac.lobby.mid", sample);
            var w = PlayerDriver.Boot.World;
            Assert.Equal(72, w.Facilities.CountOf(w.Catalog.Find("office")));

            var d = new PlayerDriver();
            string demo = d.Do("press Demo", "frames 2", "screen");
            Assert.Contains("person x", demo);
            Assert.Contains("elevator.express.cab", demo);
            w = PlayerDriver.Boot.World;
            Assert.Equal(3, w.Economy.StarLevel);
            foreach (var (kind, n) in new[] { ("office", 168), ("hotel_single", 12), ("hotel_twin", 10), ("hotel_suite", 6),
                                              ("parking_space", 10), ("shop", 3), ("theater", 1), ("medical", 1) })
                Assert.Equal(n, w.Facilities.CountOf(w.Catalog.Find(kind)));
            Assert.Equal(7, w.Transit.Shafts.Count);
        }

        [Fact]
        public void SavesContinueRenameAndDelete()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower", "frames 2");
            int tick = PlayerDriver.Boot.World.Tick;
            p.Do("quit");

            var q = p.Restart();
            Assert.Contains("CONTINUE", q.Screen());
            q.Do("press CONTINUE", "frames 1");
            Assert.True(PlayerDriver.Boot.IsPlaying);
            // The continued world may have run a frame or two past the saved tick, hence the range
            // of two.
            Assert.InRange(PlayerDriver.Boot.World.Tick, tick, tick + 2);
            q.Do("quit");

            var r = p.Restart();
            r.Do("press New Tower", "frames 2", "quit");
            r = p.Restart();
            r.Do("press Manage", "press Rename");
            r.Do("type 0  ", "press Save");
            Assert.Contains("My Tower", r.Screen());
            // Two Delete presses remove one of the two towers made above. One is left, so there is
            // a single CONTINUE and no YOUR TOWERS list.
            r.Do("press Delete", "press Delete");
            string after = r.Do("press Done", "screen");
            Assert.Single(Regex.Matches(after, "CONTINUE"));
            Assert.DoesNotContain("YOUR TOWERS", after);

            // A tower that fails to load returns to the menu, and the next start wires one runtime.
            foreach (var f in Directory.GetFiles(Path.Combine(p.Data, "towers"), "*.json"))
                if (!f.EndsWith(".meta.json")) File.WriteAllText(f, "{");
            // Every world file now holds only "{" while the .meta.json files are kept, so CONTINUE
            // fails and leaves the player on the menu.
            var s = p.Restart();
            s.Do("press CONTINUE", "frames 1");
            Assert.False(PlayerDriver.Boot.IsPlaying);
            // A single Build button after the next New Tower shows the failed load left no second
            // runtime drawing its own bar.
            Assert.Single(Regex.Matches(s.Do("press New Tower", "frames 2", "screen"), "button: Build "));
        }

        [Fact]
        public void SettingsAreKeptAcrossARestart()
        {
            var p = new PlayerDriver();
            p.Do("press Settings");
            Assert.Contains("[disabled]: -", p.Screen());
            // One + raises the scale to 125%, and each On press turns one toggle off. The next
            // start must show both toggles Off, with tips and autosave disabled.
            p.Do("press +", "press On", "press On", "quit");
            var q = p.Restart();
            string s = q.Do("press Settings", "screen");
            Assert.Contains("125%", s);
            Assert.Equal(2, Regex.Matches(s, @"button: Off").Count);
            Assert.False(BuildPalette.TipsEnabled);
            Assert.False(SaveManager.AutoSaveEnabled);
            // Undoes the three changes so the settings stored for the next start are back where
            // this test found them.
            q.Do("press -", "press Off", "press Off", "quit");
        }

        [Fact]
        public void CameraPansAndZoomsWithinItsLimitsAndSpacePauses()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower", "frames 2");
            string s0 = p.Screen();
            string s1 = p.Do("key D 10", "screen");
            Assert.True(Camera(s1, 1) > Camera(s0, 1));
            // Scrolling out grows the camera size. The two extra scrolls leave it unchanged, so
            // three scrolls already reach the zoom limit.
            string s2 = p.Do("scroll -50", "scroll -50", "scroll -50", "screen");
            string s3 = p.Do("scroll -50", "scroll -50", "screen");
            Assert.True(Camera(s2, 3) > Camera(s0, 3));
            Assert.Equal(Camera(s2, 3), Camera(s3, 3));

            p.Do("key Space");
            int tick = PlayerDriver.Boot.World.Tick;
            p.Do("frames 30");
            Assert.Equal(tick, PlayerDriver.Boot.World.Tick);
            p.Do("key Space", "frames 30");
            Assert.True(PlayerDriver.Boot.World.Tick > tick);
        }

        [Fact]
        public void QuitSavesTheTowerAndLeaves()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower", "seconds 121");
            Assert.Single(SaveManager.List());
            int tick = PlayerDriver.Boot.World.Tick;
            Assert.Contains("quit", p.Do("quit"));
            var slot = Assert.Single(SaveManager.List());
            // The slot on disk holds the tick at the moment of quit, so quitting saved again
            // rather than leaving the save made during two minutes of play.
            Assert.Equal(tick, SimWorldFactory.LoadDefault(SaveManager.ReadWorldJson(slot.id)).Tick);
        }
    }
}
