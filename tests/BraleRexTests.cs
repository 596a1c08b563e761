/*
 * BraleRex's jobs inside the plugin: the world's area file, the seeded spawn island, and the area
 * editor over HTTP on 127.0.0.1, with its limit area, options page and map.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The "host" collection shares one Host with parallel runs turned off, so these tests run one
    /// at a time against the same plugin, world files and settings.
    /// </summary>
    [Collection("host")]
    public sealed class BraleRexTests
    {
        /// <summary>
        /// Two torches, both built by a player and both starting with no fuel; the asserts read
        /// them as Fuel(0) and Fuel(1), where 4 means kept lit and 0 means left out.
        /// </summary>
        private const string Torches = "object piece_groundtorch 10 10 0 1\nobject piece_groundtorch 20 0 0 1\n";

        private readonly Host host;

        public BraleRexTests(Host host)
        {
            this.host = host;
            // The Host is shared, so settings changed by an earlier test would otherwise carry
            // over; Defaults puts back the 150 m circle around the temple.
            host.Defaults();
        }

        [Fact]
        public void AreaFile_ReadOnOpen_ReadAgainWhenChanged_BadFileKeepsThePrevious()
        {
            // Written before the world opens, under the layer's old name: cell (1, 1) holds only
            // the first torch.
            string file = Path.Combine(host.BraleRex, "Test-" + (host.Uid + 1) + ".areas");
            // Open increments Uid before it loads the world, so Uid + 1 names the file of the
            // world opened below, and the file already exists when that world starts.
            Directory.CreateDirectory(host.BraleRex);
            File.WriteAllText(file, "bralerex 1\narea fogo Camp\nr 1 1\nend\n");
            host.Open(Torches);
            host.Tick();
            host.Tick();
            Assert.Equal(new[] { 4f, 0f }, new[] { host.Fuel(0), host.Fuel(1) });
            // Because an area file was already there, no spawn island is appended to it.
            Assert.DoesNotContain("Spawn island", File.ReadAllText(file));

            File.WriteAllText(file, "bralerex 1\narea fire Camp\nr 0 2\nend\n");
            // Empty zeroes every fuel value so that the next Tick shows only what the rewritten
            // file keeps lit: now the second torch, not the first.
            host.Empty();
            host.Tick();
            Assert.Equal(new[] { 0f, 4f }, new[] { host.Fuel(0), host.Fuel(1) });

            // A file that fails to read leaves the previous areas in force, so the fuel matches
            // the last good file and the error goes only to the log.
            File.WriteAllText(file, "bralerex 1\narea fire Camp\nr 0 5-2\nend\n");
            host.Empty();
            host.Tick();
            Assert.Equal(new[] { 0f, 4f }, new[] { host.Fuel(0), host.Fuel(1) });
            Assert.Contains("Area file not read (Line 3: cell outside the world.)", host.Log.ToString());
        }

        [Fact]
        public void Seed_SpawnIslandWrittenOnceAsLayerFire_ThenDecidesTheArea()
        {
            // The torch at 400 m lies outside the 150 m default circle, so the seeded island takes
            // in only the first torch.
            host.Open("object piece_groundtorch 10 10 0 1\nobject piece_groundtorch 400 0 0 1\n");
            host.Tick();
            host.Tick();
            string text = File.ReadAllText(host.AreasFile);
            Assert.StartsWith("bralerex 1\narea fire Spawn island\n", text);

            // A wider circle no longer moves the area, and the layer is not seeded again.
            host.Set("1 - General", "SpawnIslandRadius", 1000f);
            host.Empty();
            host.Tick();
            host.Tick();
            Assert.Equal(new[] { 4f, 0f }, new[] { host.Fuel(0), host.Fuel(1) });
            Assert.Equal(text, File.ReadAllText(host.AreasFile));
        }

        [Fact]
        public void Editor_AppliesSavedAreas_WithoutTheLimitLayer()
        {
            host.Open(Torches + "object piece_groundtorch -10 -2 0 1\n");
            host.Tick();
            host.Tick();
            // The leading slash drops the address's own path, so this request reaches the server
            // outside that path and is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, host.Http.GetAsync(new Uri(new Uri(host.Address), "/areas")).Result.StatusCode);
            AssertPage();

            // The posted text also holds a limit area; the saved file keeps only the fire area,
            // with its range rewritten as "-1 -3--1", and the file it replaced moves to
            // ".previous".
            HttpResponseMessage saved = host.Post("areas", "bralerex 1\narea fire Camp\nr -1 -3 -2 -1\nr 0 2\nend\narea limit Lock\nr 0 1\nend\n");
            Assert.Equal("Saved.", host.Text(saved));
            string text = File.ReadAllText(host.AreasFile);
            Assert.Equal("bralerex 1\narea fire Camp\nr -1 -3--1\nr 0 2\nend\n", text);
            Assert.Contains("Spawn island", File.ReadAllText(host.AreasFile + ".previous"));
            Assert.Equal(text, host.Text(host.Get("areas")));
            host.Empty();
            host.Tick();
            // The torch at (-10, -2) is now lit and the first one is not, so the save took effect
            // once a frame ran.
            Assert.Equal(new[] { 0f, 4f, 4f }, new[] { host.Fuel(0), host.Fuel(1), host.Fuel(2) });
        }

        [Theory]
        [InlineData("area fire X\nr 0 1\nend\n", "Not an area file.")]
        [InlineData("bralerex 1\narea fire X\narea fire Y\n", "Line 3: area without end.")]
        [InlineData("bralerex 1\narea Fire X\nr 0 1\nend\n", "Line 2: invalid layer.")]
        [InlineData("bralerex 1\narea fire X\nr 0 1-x\nend\n", "Line 3: bad number.")]
        [InlineData("bralerex 1\narea fire X\nr 0 1501\nend\n", "Line 3: cell outside the world.")]
        [InlineData("bralerex 1\nr 0 1\n", "Line 2: not understood.")]
        [InlineData("bralerex 1\narea fire X\nr 0 1\n", "The last area has no end.")]
        public void Editor_AnswersABadTextWithItsError_AndKeepsTheFile(string bad, string error)
        {
            // The area file that was seeded is the reference: each bad text must get a 400 with
            // its own message and leave the file exactly as it was.
            host.Open(Torches);
            host.Tick();
            host.Tick();
            string before = File.ReadAllText(host.AreasFile);
            HttpResponseMessage answer = host.Post("areas", bad);
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Equal("The areas were not saved: " + error, host.Text(answer));
            Assert.Equal(before, File.ReadAllText(host.AreasFile));
        }

        [Fact]
        public void LimitArea_FromTheLockFile()
        {
            string lockFile = Path.Combine(host.Dir, "SpawnIslandLock.area.txt");
            // The editor reports these contents at "locked" as one limit area with one cell; the
            // "bad" line adds nothing.
            File.WriteAllText(lockFile, "0\n0\n2,3\nbad\n");
            try
            {
                host.Open("");
                host.Tick();
                host.Tick();
                Assert.Equal("bralerex 1\narea limit Spawn Island Lock\nr 3 2\nend\n", host.Text(host.Get("locked")));
                // The next editor server after Stop gets the limit area too.
                Program.Send(host.Plugin, "OnDestroy");
                host.Tick();
                host.Tick();
                Assert.Equal("bralerex 1\narea limit Spawn Island Lock\nr 3 2\nend\n", host.Text(host.Get("locked")));
            }
            finally
            {
                // The config folder is shared by every test, so the lock file is removed even when
                // an assert fails.
                File.Delete(lockFile);
            }
        }

        [Fact]
        public void Options_LitListReadAndSavedIntoIgnoredLights()
        {
            host.Open(Torches);
            host.Tick();
            string page = host.Text(host.Get("options/fire"));
            Assert.Contains("group firesBed\nitem fire_pit|Campfire|fire_pit|1\n", page);
            Assert.DoesNotContain("eternal_flame", page);

            // Turning the torch's last field to 0 and posting the page stores its prefab in
            // IgnoredLights, so after the next tick torch 0 stays unfuelled.
            HttpResponseMessage saved = host.Post("options/fire", page.Replace("piece_groundtorch|1", "piece_groundtorch|0"));
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.Equal("piece_groundtorch", host.Plugin.Config.Bind("3 - Lights", "IgnoredLights", "", "").Value);
            Assert.Contains("item piece_groundtorch|Standing torch|piece_groundtorch|0", host.Text(host.Get("options/fire")));
            host.Empty();
            host.Tick();
            Assert.Equal(0f, host.Fuel(0));
            Assert.Equal(HttpStatusCode.NotFound, host.Get("options/build").StatusCode);
        }

        [Fact]
        public void Map_RenderedAndServed()
        {
            host.Open("");
            Minimap.instance = new Minimap();
            host.Tick();
            HttpResponseMessage map = host.Get("map.png");
            // The map is answered NotFound until it is ready, so this loop polls every 100 ms for
            // up to 60 s and runs a frame between polls.
            for (Stopwatch watch = Stopwatch.StartNew(); map.StatusCode == HttpStatusCode.NotFound && watch.Elapsed.TotalSeconds < 60; map = host.Get("map.png"))
            {
                Thread.Sleep(100);
                host.Update();
            }
            byte[] png = map.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 11, 185, 0, 0, 11, 185 }, png[..24]);
            // The rendered map is also cached under the current world's uid.
            Assert.True(File.Exists(Path.Combine(host.BraleRex, "cache", "Test-" + host.Uid + ".png")));
        }

        [Fact]
        public void OnDestroy_ClosesTheEditor_ForTheNextHost()
        {
            host.Open("");
            host.Tick();
            // The old address is kept because the next server may answer at another one; after
            // OnDestroy it must refuse connections.
            string address = host.Address;
            Assert.Equal(HttpStatusCode.OK, host.Get("areas").StatusCode);
            Program.Send(host.Plugin, "OnDestroy");
            Assert.ThrowsAny<Exception>(() => host.Http.GetAsync(address + "areas").Result);
            host.Update();
            AssertPage();
        }

        private void AssertPage()
        {
            // The page at the address's root shows the world's name and offers only the fire
            // layer, never the limit layer.
            string page = host.Text(host.Get(""));
            Assert.Contains("<h1>Test</h1>", page);
            Assert.Contains("data-layers=\"fire\"", page);
        }
    }
}
