/*
 * Plays the mod loader and the game for the tests, as the example host does: one plugin for the
 * whole run, since AreaService lives once per process as in the game, created over a config file
 * of the previous version and driven through Awake and Update. Each test opens a world of its own
 * and sets the settings it relies on.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using Example;
using HearthAndHome;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<Host>
    {
    }

    public sealed class Host : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "hearthandhome-tests-" + Guid.NewGuid().ToString("N"));
        public readonly HearthAndHomePlugin Plugin;
        /// <summary>
        /// Everything the plugin logged, and the config file as Awake left it.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();
        public readonly string ConfigAfterAwake;
        public readonly HttpClient Http = new HttpClient();
        public long Uid = 1000;

        public Host()
        {
            Directory.CreateDirectory(Dir);
            Console.SetOut(TextWriter.Synchronized(Log));
            Paths.ConfigPath = Dir;
            string cfg = Path.Combine(Dir, HearthAndHomePlugin.PluginGuid + ".cfg");
            File.WriteAllText(cfg, "[1 - Geral]\nIntervaloSegundos = 45\n\n[2 - Centro]\nCentroZ = 7.5\n");
            Plugin = new HearthAndHomePlugin();
            Program.Send(Plugin, "Awake");
            ConfigAfterAwake = File.ReadAllText(cfg);
        }

        public void Dispose()
        {
            Program.Send(Plugin, "OnDestroy");
            Directory.Delete(Dir, true);
        }

        public string BraleRex => Path.Combine(Dir, "BraleRex");
        public string AreasFile => Path.Combine(BraleRex, "Test-" + Uid + ".areas");

        /// <summary>
        /// Loads a new world: the objects given on the land given, by default the temple at the
        /// origin on an island of radius 120. Toggling Enabled makes the plugin settle its area again, since the
        /// area belongs to the world. The minimap is left out, so no map is rendered unless a test
        /// asks for one.
        /// </summary>
        public void Open(string objects, string land = "location StartTemple 0 0\nland 0 0 120 60\n")
        {
            Uid++;
            StandInWorld.Load(new StringReader("world " + Uid + " Test\nwater 30\n" + land + objects));
            Minimap.instance = null;
            Set("1 - General", "Enabled", false);
            Set("1 - General", "Enabled", true);
        }

        /// <summary>
        /// The settings the tests start from: a circle of 150 m around the temple.
        /// </summary>
        public void Defaults()
        {
            Set("1 - General", "DetectIsland", false);
            Set("1 - General", "UseBakedIsland", false);
            Set("1 - General", "SpawnIslandRadius", 150f);
            Set("2 - Center", "UseManualCenter", false);
            Set("1 - General", "OnlyPlayerBuilt", true);
            Set("3 - Lights", "IgnoredLights", "");
            Set("4 - Fires", "RequireBedNearby", true);
            Set("4 - Fires", "FirePrefabs", "fire_pit,fire_pit_iron,hearth,bonfire");
        }

        public void Set<T>(string section, string key, T value)
        {
            Plugin.Config.Bind(section, key, value, "").Value = value;
        }

        /// <summary>
        /// One frame a minute later, so every frame is a refuel tick.
        /// </summary>
        public void Tick()
        {
            Time.time += 60f;
            Time.unscaledTime += 60f;
            ZNet.instance.m_time = ZNet.instance.m_time.AddMinutes(1);
            Update();
        }

        public void Update() => Program.Send(Plugin, "Update");

        public float Fuel(int i) => StandInWorld.Objects[i].Value.GetFloat(ZDOVars.s_fuel, 0f);

        public void Empty()
        {
            foreach (var o in StandInWorld.Objects)
            {
                o.Value.Set(ZDOVars.s_fuel, 0f);
            }
        }

        /// <summary>
        /// The editor's address, as the shortcut in the config folder gives it.
        /// </summary>
        public string Address => Regex.Match(File.ReadAllText(Path.Combine(BraleRex, "Area editor.html")), "href=\"([^\"]+)\"").Groups[1].Value;

        public HttpResponseMessage Get(string path) => Http.GetAsync(Address + path).Result;

        public string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Keeps the frames going while the request waits, since the main thread applies a save.
        /// </summary>
        public HttpResponseMessage Post(string path, string text)
        {
            Task<HttpResponseMessage> t = Http.PostAsync(Address + path, new StringContent(text));
            while (!t.Wait(10))
            {
                Update();
            }
            return t.Result;
        }
    }
}
