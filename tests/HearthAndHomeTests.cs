/*
 * The plugin's jobs, driven as the host drives them: a world is opened, frames run, and the fuel
 * the objects end with tells what was kept lit.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public sealed class HearthAndHomeTests
    {
        private const string Lights =
            "object piece_groundtorch 10 10 0 1\n" +      // 0: inside, player-built
            "object piece_groundtorch 400 0 0 1\n" +      // 1: outside
            "object piece_groundtorch 20 0 0 0\n" +       // 2: nobody built it
            "object piece_brazierfloor01 -10 0 0 1\n" +   // 3: ignored
            "object eternal_flame 5 5 0 1\n" +            // 4: infinite fuel
            "object piece_groundtorch 0 20 3.995 1\n";    // 5: as good as full
        private const string Fires =
            "object fire_pit 30 30 0 1\n" +               // 0: a bed exactly 10 m away
            "object bed 36 38 0 1\n" +
            "object hearth -60 0 0 1\n" +                 // 2: no bed near
            "object bonfire -60 20 0 1\n" +               // 3: the bed is 10.2 m away
            "object piece_bed02 -50 22 0 0\n" +
            "object bathtub 0 60 0 1\n";                  // 5: a hot tub needs no bed

        private readonly Host host;

        public HearthAndHomeTests(Host host)
        {
            this.host = host;
            host.Defaults();
        }

        [Fact]
        public void Awake_BindsEverySettingAndLogsTheLoad()
        {
            foreach (string key in new[] { "Enabled =", "IntervalSeconds =", "IgnoredLights =", "BedPrefabs =", "HotTubAlwaysLit =" })
            {
                Assert.Contains(key, host.ConfigAfterAwake);
            }
            Assert.Contains("Hearth and Home 1.2.0 loaded", host.Log.ToString());
        }

        [Fact]
        public void Awake_CarriesOldSettingsOverAndDropsThem()
        {
            Assert.Contains("IntervalSeconds = 45", host.ConfigAfterAwake);
            Assert.Contains("CenterZ = 7.5", host.ConfigAfterAwake);
            Assert.DoesNotContain("Geral", host.ConfigAfterAwake);
            Assert.DoesNotContain("CentroZ", host.ConfigAfterAwake);
        }

        [Fact]
        public void Lights_InsideTheArea_PlayerBuilt_NotIgnored()
        {
            host.Set("3 - Lights", "IgnoredLights", "Piece_BrazierFloor01");
            host.Open(Lights);
            host.Tick();
            Assert.Equal(new[] { 4f, 0f, 0f, 0f, 0f, 3.995f }, new[] { host.Fuel(0), host.Fuel(1), host.Fuel(2), host.Fuel(3), host.Fuel(4), host.Fuel(5) });
            Assert.Equal(ZNet.instance.GetTime().Ticks, Example.StandInWorld.Objects[5].Value.GetLong(ZDOVars.s_lastTime, 0L));

            host.Set("1 - General", "OnlyPlayerBuilt", false);
            host.Tick();
            Assert.Equal(4f, host.Fuel(2));
        }

        [Fact]
        public void Lights_WaitForTheInterval_AtLeastFiveSeconds()
        {
            host.Set("1 - General", "IntervalSeconds", 1f);
            try
            {
                host.Open(Lights);
                host.Tick();
                host.Empty();
                Time.time += 4.9f;
                host.Update();
                Assert.Equal(0f, host.Fuel(0));
                Time.time += 0.2f;
                host.Update();
                Assert.Equal(4f, host.Fuel(0));
            }
            finally
            {
                host.Set("1 - General", "IntervalSeconds", 45f);
            }
        }

        [Fact]
        public void Fires_OnlyWithABedWithinBedDistance()
        {
            host.Open(Fires);
            host.Tick();
            Assert.Equal(new[] { 10f, 0f, 0f }, new[] { host.Fuel(0), host.Fuel(2), host.Fuel(3) });

            host.Set("4 - Fires", "RequireBedNearby", false);
            host.Tick();
            Assert.Equal(new[] { 20f, 10f }, new[] { host.Fuel(2), host.Fuel(3) });
        }

        [Fact]
        public void HotTubs_WithoutABed()
        {
            host.Open(Fires);
            host.Tick();
            Assert.Equal(10f, host.Fuel(5));
        }

        [Fact]
        public void Area_CircleAroundTheTemple_OrTheManualCentre()
        {
            // The temple stands at (300, 0) here: the torch beside it is 100 m away, the one at
            // the origin 300 m.
            host.Open("object piece_groundtorch 400 0 0 1\nobject piece_groundtorch 0 0 0 1\n", "location StartTemple 300 0\n");
            host.Tick();
            Assert.Equal(new[] { 4f, 0f }, new[] { host.Fuel(0), host.Fuel(1) });

            host.Set("2 - Center", "CenterX", -100f);
            host.Set("2 - Center", "CenterZ", 0f);
            host.Set("2 - Center", "UseManualCenter", true);
            host.Open("object piece_groundtorch 400 0 0 1\nobject piece_groundtorch 0 0 0 1\n");
            host.Tick();
            Assert.Equal(new[] { 0f, 4f }, new[] { host.Fuel(0), host.Fuel(1) });
        }

        [Fact]
        public void Area_DetectedIsland_WithShoreMargin_CutAtMaxRadius()
        {
            host.Set("1 - General", "DetectIsland", true);
            host.Set("1 - General", "ShoreMargin", 12f);
            host.Set("1 - General", "MaxRadius", 800f);
            // The island's rim is at 120 m: the torch at 128 m stands in the sea within the margin,
            // the one at 140 m past it, and the one on the hill at 400 m on other land.
            string torches = "object piece_groundtorch 100 0 0 1\nobject piece_groundtorch 128 0 0 1\n" +
                "object piece_groundtorch 140 0 0 1\nobject piece_groundtorch 400 0 0 1\n";
            host.Open(torches, "location StartTemple 0 0\nland 0 0 120 60\nland 400 0 50 50\n");
            host.Tick();
            Assert.Equal(new[] { 4f, 4f, 0f, 0f }, new[] { host.Fuel(0), host.Fuel(1), host.Fuel(2), host.Fuel(3) });
            string map = File.ReadAllText(Path.Combine(host.Dir, "HearthAndHome_island.txt"));
            Assert.StartsWith("center=0,0 cell=4 ", map);
            Assert.Contains("+#", map);

            host.Set("1 - General", "MaxRadius", 60f);
            host.Open(torches);
            host.Tick();
            Assert.Equal(0f, host.Fuel(0));
            Assert.Contains("The detection reached MaxRadius", host.Log.ToString());
        }

        [Fact]
        public void Area_StoredIsland()
        {
            host.Set("1 - General", "UseBakedIsland", true);
            // Cell (50, 0) of the stored outline, and cell (200, 0), east of its last span.
            host.Open("object piece_groundtorch 266.35 191.2 0 1\nobject piece_groundtorch 866.35 191.2 0 1\n");
            host.Tick();
            Assert.Equal(new[] { 4f, 0f }, new[] { host.Fuel(0), host.Fuel(1) });
        }

        [Fact]
        public void SettingChange_RebuildsThePrefabTablesOnTheNextTick()
        {
            host.Open(Fires);
            host.Tick();
            Assert.Equal(0f, host.Fuel(2));
            // A hearth that is no longer a fire is an ordinary light, which needs no bed.
            host.Set("4 - Fires", "FirePrefabs", "fire_pit,bonfire");
            host.Tick();
            Assert.Equal(20f, host.Fuel(2));
        }
    }
}
