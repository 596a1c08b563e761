/*
 * Runs only on the server and, on a timer, tops up the fuel of chosen fireplace pieces that lie
 * inside a spawn-area shape. Awake binds the settings, carries over old ones and registers the
 * area editor's seed and options page. After that, Update drives everything. Each tick it builds
 * the prefab tables from the scene's prefabs, settles the area once into _center, _cell and
 * _islandCells, and then walks every ZDO in Refuel. Any setting change clears _prefabsReady and
 * _centerReady, so both the tables and the area are rebuilt on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BraleRex;
using UnityEngine;

namespace HearthAndHome
{
    // Keeps the lights near spawn burning on the server.
    //
    // The area is the spawn island. It can be a shape drawn in the area editor or the stored outline
    // (UseBakedIsland). It can also be detected from the terrain around the starting temple, with a
    // border of ShoreMargin metres, or be a circle (DetectIsland off).
    //
    // Every IntervalSeconds the server writes full fuel and the current time into the ZDO of each
    // torch, brazier and hot tub inside the area. Fires are refuelled only when a bed is within
    // BedDistance (RequireBedNearby).
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class HearthAndHomePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "renritix.hearthandhome";
        public const string PluginName = "Hearth and Home";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// Location name passed to FindClosestLocation when no manual center is set.
        /// </summary>
        private const string SpawnLocationName = "StartTemple";

        /// <summary>
        /// Set in Awake; internal static, so it can be reached from the assembly without a plugin
        /// instance.
        /// </summary>
        internal static ManualLogSource Log;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _bakedIsland;
        private ConfigEntry<bool> _detectIsland;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _shoreMargin;
        private ConfigEntry<float> _maxRadius;
        private ConfigEntry<float> _cellSize;
        private ConfigEntry<float> _interval;
        private ConfigEntry<bool> _lights, _baths;
        private ConfigEntry<string> _excludedLights;
        private ConfigEntry<bool> _bedFires;
        private ConfigEntry<string> _bedFirePrefabs;
        private ConfigEntry<bool> _requireBed;
        private ConfigEntry<float> _bedDistance;
        private ConfigEntry<string> _bedPrefabs;
        private ConfigEntry<bool> _onlyPlayerBuilt;
        private ConfigEntry<bool> _manualCenter;
        private ConfigEntry<float> _centerX, _centerZ;

        /// <summary>
        /// True while the prefab tables and _optionsText match the current settings; cleared by any
        /// setting change.
        /// </summary>
        private bool _prefabsReady;
        /// <summary>
        /// True once _center, _cell and _islandCells hold the current area; while false, Update
        /// calls FindCenter on each tick and SeedCells returns null.
        /// </summary>
        private bool _centerReady;
        private Vector3 _center;
        /// <summary>
        /// Maps a prefab hash to that prefab's m_maxFuel, which is the amount TopUp writes; a
        /// prefab sits in at most one of these three tables.
        /// </summary>
        private readonly Dictionary<int, float> _bathPrefabs = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _lightPrefabs = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _firePrefabs = new Dictionary<int, float>();
        /// <summary>
        /// Hashes of the BedPrefabs names; beds are never refuelled, only collected into _beds by
        /// position.
        /// </summary>
        private readonly HashSet<int> _bedHashes = new HashSet<int>();
        /// <summary>
        /// Buffers reused by every Refuel: fires waiting for the bed check, and the positions of
        /// beds inside the area.
        /// </summary>
        private readonly List<ZDO> _fires = new List<ZDO>();
        private readonly List<Vector3> _beds = new List<Vector3>();
        /// <summary>
        /// Island cells as Key(ix, iz), where ix and iz count _cell-metre steps from _center; empty
        /// in circle mode.
        /// </summary>
        private readonly HashSet<long> _islandCells = new HashSet<long>();
        /// <summary>
        /// Cell size in metres for _islandCells, set by MapIsland (at least 1) or by
        /// LoadBakedIsland.
        /// </summary>
        private float _cell;
        /// <summary>
        /// Time.time at which the next tick may run.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Area-editor catalogue built by BuildPrefabTables; null until the first build, which
        /// WriteOptions uses to tell that the world is still loading; volatile, so each read sees
        /// the latest string written.
        /// </summary>
        private volatile string _optionsText;

        private void Awake()
        {
            Log = Logger;

            _enabled = Config.Bind("1 - General", "Enabled", true, "Turns the mod on or off.");
            _bakedIsland = Config.Bind("1 - General", "UseBakedIsland", false, "Uses the spawn island outline of the ObriNo server world stored in the mod. Off: DetectIsland or the circle is used.");
            _detectIsland = Config.Bind("1 - General", "DetectIsland", true, "Finds the spawn island outline from the world terrain, starting at the starting temple. Off: a circle of SpawnIslandRadius is used.");
            _radius = Config.Bind("1 - General", "SpawnIslandRadius", 150f, "Radius in metres used when DetectIsland is off.");
            _shoreMargin = Config.Bind("1 - General", "ShoreMargin", 12f, "Metres of sea past the sand that still count as island (piers, torches in the water).");
            _maxRadius = Config.Bind("1 - General", "MaxRadius", 800f, "Detection limit, in case the spawn island is joined to a larger landmass.");
            _cellSize = Config.Bind("1 - General", "SampleSize", 4f, "Size in metres of each terrain sample in the detection. Smaller: a closer outline, slower.");
            _interval = Config.Bind("1 - General", "IntervalSeconds", 30f, "How often, in seconds, the server refuels everything.");
            _onlyPlayerBuilt = Config.Bind("1 - General", "OnlyPlayerBuilt", true, "Only refuels pieces built by players.");
            _manualCenter = Config.Bind("2 - Center", "UseManualCenter", false, "Uses the coordinates below as the center instead of the starting temple.");
            _centerX = Config.Bind("2 - Center", "CenterX", 0f, "X coordinate of the manual center.");
            _centerZ = Config.Bind("2 - Center", "CenterZ", 0f, "Z coordinate of the manual center.");
            _lights = Config.Bind("3 - Lights", "LightsAlwaysLit", true, "Torches, braziers and every other light that burns fuel stay lit.");
            _excludedLights = Config.Bind("3 - Lights", "IgnoredLights", "", "Prefabs the mod lets go out (torches, fires or hot tub), comma separated. The area editor writes here what is switched off in its Lit list.");
            // Campfires (fire_pit), hearths (hearth) and bonfires (bonfire) share this group.
            _bedFires = Config.Bind("4 - Fires", "FiresAlwaysLit", true, "Fires (the ones that warm a bed and give comfort) stay lit.");
            _bedFirePrefabs = Config.Bind("4 - Fires", "FirePrefabs", "fire_pit,fire_pit_iron,hearth,bonfire", "Prefabs treated as fires, comma separated.");
            _requireBed = Config.Bind("4 - Fires", "RequireBedNearby", true, "Only keeps a fire lit when there is a bed nearby.");
            _bedDistance = Config.Bind("4 - Fires", "BedDistance", 10f, "Maximum distance in metres between bed and fire.");
            _bedPrefabs = Config.Bind("4 - Fires", "BedPrefabs", "bed,piece_bed02", "Bed prefabs, comma separated.");
            _baths = Config.Bind("5 - Hot tub", "HotTubAlwaysLit", true, "Refuels hot tubs inside the area, without needing a bed.");

            // Must run after all the Bind calls, because it writes into the entries they return.
            MigrateOldSettings();

            // Clears both flags on any change, so the next tick rebuilds the tables and finds the
            // area again; this includes IgnoredLights written by WriteOptions, which therefore
            // also starts a new island detection.
            Config.SettingChanged += (s, e) => _prefabsReady = _centerReady = false;

            // Area editor: layer "fire" is seeded with the spawn island, and its options page is the
            // Lit list, which is written back to IgnoredLights.
            AreaService.Init(PluginName, Log);
            // SeedCells is called back for the seed; it returns null until FindCenter has
            // succeeded.
            AreaService.AddSeed(AreaMap.Fire, "Spawn island", SeedCells);
            Options.Register(AreaMap.Fire, ReadOptions, WriteOptions);
            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        // Settings of the previous version, under their old section and key names, stay in
        // "OrphanedEntries" until something binds them: their values are copied into the current entries.
        private void MigrateOldSettings()
        {
            // OrphanedEntries is read through reflection; when the property is missing or holds no
            // entries, nothing is migrated.
            var orphansProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            var orphansObj = orphansProp == null ? null : orphansProp.GetValue(Config, null);
            if (!(orphansObj is Dictionary<ConfigDefinition, string> orphans) || orphans.Count == 0)
            {
                return;
            }

            // previous version's section/setting -> current entry
            object[][] renamed =
            {
                new object[] { "1 - Geral", "Ativado", _enabled },
                new object[] { "1 - Geral", "UsarIlhaEmbutida", _bakedIsland },
                new object[] { "1 - Geral", "DetectarIlha", _detectIsland },
                new object[] { "1 - Geral", "RaioIlhaSpawn", _radius },
                new object[] { "1 - Geral", "MargemPraia", _shoreMargin },
                new object[] { "1 - Geral", "RaioMaximo", _maxRadius },
                new object[] { "1 - Geral", "PrecisaoMetros", _cellSize },
                new object[] { "1 - Geral", "IntervaloSegundos", _interval },
                new object[] { "1 - Geral", "SoConstruidoPorJogador", _onlyPlayerBuilt },
                new object[] { "2 - Centro", "UsarCentroManual", _manualCenter },
                new object[] { "2 - Centro", "CentroX", _centerX },
                new object[] { "2 - Centro", "CentroZ", _centerZ },
                new object[] { "3 - Tochas", "TochasSempreAcesas", _lights },
                new object[] { "3 - Tochas", "LuzesIgnoradas", _excludedLights },
                new object[] { "4 - Fogueira", "FogueiraSempreAcesa", _bedFires },
                new object[] { "4 - Fogueira", "PrefabsFogueira", _bedFirePrefabs },
                new object[] { "4 - Fogueira", "ExigirCamaPerto", _requireBed },
                new object[] { "4 - Fogueira", "DistanciaCama", _bedDistance },
                new object[] { "4 - Fogueira", "PrefabsCama", _bedPrefabs },
                new object[] { "5 - Banheira", "BanheiraSempreAcesa", _baths },
            };

            int carried = 0;
            foreach (var pair in renamed)
            {
                var def = new ConfigDefinition((string)pair[0], (string)pair[1]);
                // Only keys present in the file are copied; SetSerializedValue parses the stored
                // text into the entry's own type.
                if (!orphans.TryGetValue(def, out var value))
                {
                    continue;
                }

                ((ConfigEntryBase)pair[2]).SetSerializedValue(value);
                // Removing the orphan keeps the old key out of the file written by the Save below.
                orphans.Remove(def);
                carried++;
            }

            // Saves only when something was carried over, so an up-to-date file is not rewritten
            // on every start.
            if (carried == 0)
            {
                return;
            }

            Config.Save();
            Log.LogInfo($"Settings carried over from the previous version: {carried}");
        }

        private void OnDestroy()
        {
            AreaService.Stop();
        }

        // Seed of area "fire": the circle in 8 m editor cells when DetectIsland and UseBakedIsland are
        // off, otherwise the island cells mapped onto editor cells. Nothing while the area is not known.
        private HashSet<long> SeedCells()
        {
            if (!_centerReady)
            {
                return null;
            }

            var seed = new HashSet<long>();
            if (!_bakedIsland.Value && !_detectIsland.Value)
            {
                // Walks an 8 m grid over the circle's bounding square and keeps the points inside
                // the circle; with radius 150, rx takes the values -150, -142, ..., 146 (38 per
                // axis), and the point (146, 0) passes because 146² = 21316 ≤ 22500.
                float rad = _radius.Value;
                for (float rx = -rad; rx <= rad; rx += AreaMap.CellSize)
                {
                    for (float rz = -rad; rz <= rad; rz += AreaMap.CellSize)
                    {
                        if (rx * rx + rz * rz <= rad * rad)
                        {
                            seed.Add(AreaMap.Key(AreaMap.CellOf(_center.x + rx), AreaMap.CellOf(_center.z + rz)));
                        }
                    }
                }

                return seed;
            }

            if (_islandCells.Count == 0)
            {
                return null;
            }

            foreach (long k in _islandCells)
            {
                // Unpacks Key: the high 32 bits give ix and the low 32 bits, cast to int, give iz
                // with its sign. Each island cell's metre position is then mapped to an editor
                // cell, and the set drops repeats.
                int ix = (int)(k >> 32), iz = (int)k;
                seed.Add(AreaMap.Key(
                    AreaMap.CellOf(_center.x + ix * _cell),
                    AreaMap.CellOf(_center.z + iz * _cell)));
            }

            return seed;
        }

        private void Update()
        {
            AreaService.Update();

            // Builds the catalogue as soon as the server scene exists, even while the mod is
            // disabled or between ticks, so the area editor's options page has content.
            if (!_prefabsReady && ZNet.instance != null && ZNet.instance.IsServer() && ZNetScene.instance != null)
            {
                BuildPrefabTables();
            }

            if (!_enabled.Value || Time.time < _nextTick)
            {
                return;
            }

            // The next tick is scheduled before the server checks, so a client, or a server still
            // loading, waits a full interval before trying again; intervals below 5 s are raised
            // to 5, so IntervalSeconds 2 runs every 5 s.
            _nextTick = Time.time + Mathf.Max(5f, _interval.Value);

            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            if (!_prefabsReady)
            {
                BuildPrefabTables();
            }

            // No area yet (no temple location or no world generator): this tick is skipped and
            // FindCenter is tried again on the next one.
            if (!_centerReady && !FindCenter())
            {
                return;
            }

            try
            {
                Refuel();
            }
            catch (Exception e)
            {
                // Next tick tries again
                Log.LogError($"Refuel failed: {e}");
            }
        }

        /// <summary>
        /// Rebuilds every table from scratch, so removed or newly excluded prefabs drop out.
        /// </summary>
        private void BuildPrefabTables()
        {
            _bathPrefabs.Clear();
            _lightPrefabs.Clear();
            _firePrefabs.Clear();
            _bedHashes.Clear();

            // SplitNames lowercases the setting lists, so prefab names are compared in lowercase
            // as well.
            var firePrefabs = SplitNames(_bedFirePrefabs.Value);
            var exclusions = SplitNames(_excludedLights.Value);

            foreach (var name in SplitNames(_bedPrefabs.Value))
            {
                _bedHashes.Add(name.GetStableHashCode());
            }

            var lightEntries = new List<string>();
            var items = new StringBuilder();
            var fires = new StringBuilder();
            var baths = new StringBuilder();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // Only prefabs that have a Fireplace burning finite fuel, searched in inactive
                // children too, are considered; a prefab with m_infiniteFuel set or an m_maxFuel
                // of 0 never reaches the tables or the catalogue.
                var fireplace = prefab.GetComponentInChildren<Fireplace>(true);
                if (fireplace == null || fireplace.m_infiniteFuel || fireplace.m_maxFuel <= 0f)
                {
                    continue;
                }

                // key matches the lowercase setting lists; hash comes from the name as written and
                // is the value Refuel compares with zdo.GetPrefab().
                string key = prefab.name.ToLowerInvariant();
                int hash = prefab.name.GetStableHashCode();
                bool lit = !exclusions.Contains(key);
                // The hot tub is recognised only by the name bathtub, and this test comes first,
                // so listing bathtub in FirePrefabs does not make it a fire.
                bool bath = key == "bathtub";
                bool fire = !bath && firePrefabs.Contains(key);

                // Catalogue line of the area editor for buildable pieces: "item id|name|icon|lit".
                var piece = prefab.GetComponent<Piece>();
                // Only prefabs with a Piece get a catalogue line; the others are still refuelled
                // and can be let go out only by editing IgnoredLights directly.
                if (piece != null)
                {
                    // Pipes and line breaks are removed from the name and the icon so that each
                    // line keeps exactly four fields.
                    string itemName = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                    // Falls back to the prefab name when localisation leaves the name empty or
                    // still as a $ token.
                    if (string.IsNullOrEmpty(itemName) || itemName.StartsWith("$"))
                    {
                        itemName = prefab.name;
                    }

                    (bath ? baths : fire ? fires : items).Append(
                        "item " + prefab.name + "|" + itemName.Replace("|", " ").Replace("\n", " ") + "|"
                        + (piece.m_icon != null ? piece.m_icon.name.Replace("|", "") : "") + "|" + (lit ? "1" : "0") + "\n");
                }

                // Excluded prefabs appear in the catalogue with lit 0 but get no table entry, so
                // Refuel never touches them.
                if (!lit)
                {
                    continue;
                }

                if (bath)
                {
                    _bathPrefabs[hash] = fireplace.m_maxFuel;
                }
                else if (fire)
                {
                    _firePrefabs[hash] = fireplace.m_maxFuel;
                }
                else
                {
                    _lightPrefabs[hash] = fireplace.m_maxFuel;
                    // Only ordinary lights are named in the log below.
                    lightEntries.Add(prefab.name);
                }
            }

            // Three groups for the area editor; the fires group is marked "Bed" when fires need a bed.
            _optionsText = "group lights\n" + items
                + "group fires" + (_requireBed.Value ? "Bed" : "") + "\n" + fires
                + "group baths\n" + baths;

            Log.LogInfo($"Hot tub prefabs: {_bathPrefabs.Count}");
            _prefabsReady = true;
            Log.LogInfo($"Lights kept lit: {string.Join(", ", lightEntries.ToArray())}");
            Log.LogInfo($"Fire prefabs: {_firePrefabs.Count}, bed prefabs: {_bedHashes.Count}");
        }

        // Options page of area "fire": the catalogue built in BuildPrefabTables.
        private string ReadOptions()
        {
            // Null until BuildPrefabTables has run once.
            return _optionsText;
        }

        // Saved options page: every item line ending in "0" is switched off and goes to IgnoredLights.
        private string WriteOptions(string text)
        {
            // Returns a message while no catalogue exists; null is returned on success.
            if (_optionsText == null)
            {
                return "The world is still loading.";
            }

            var excluded = new List<string>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                string l = line.Trim();
                // Group lines and any other text are ignored.
                if (!l.StartsWith("item "))
                {
                    continue;
                }

                // Example: "item fire_pit|Campfire|icon|0" gives p = {fire_pit, Campfire, icon,
                // 0}, which has four fields and ends in 0, so fire_pit is excluded; the last field
                // is read rather than p[3].
                string[] p = l.Substring(5).Split('|');
                if (p.Length >= 3)
                {
                    string key = p[0].Trim();
                    // Keys containing a comma are dropped because IgnoredLights is
                    // comma-separated.
                    if (key.Length > 0 && key.IndexOf(',') < 0 && p[p.Length - 1].Trim() == "0")
                    {
                        excluded.Add(key);
                    }
                }
            }

            // The whole list is replaced: any prefab not sent with 0, including one left out of
            // the text, becomes lit again, and empty text makes everything lit.
            string newIgnored = string.Join(",", excluded.ToArray());
            // Assigns only on a real change, so SettingChanged does not fire for an unchanged
            // list.
            if (_excludedLights.Value != newIgnored)
            {
                _excludedLights.Value = newIgnored;
            }

            Config.Save();
            // Rebuilt at once so that the next ReadOptions shows the new lit flags without waiting
            // for a tick.
            BuildPrefabTables();
            Log.LogInfo("Area editor: " + (excluded.Count == 0 ? "every light stays lit" : "allowed to go out: " + newIgnored));
            return null;
        }

        private bool FindCenter()
        {
            // Cleared first so that a new detection does not merge with the cells of the previous
            // area.
            _islandCells.Clear();

            // The stored outline carries its own center and cell size, so UseManualCenter and
            // DetectIsland are not consulted.
            if (_bakedIsland.Value)
            {
                LoadBakedIsland();
                _centerReady = true;
                return true;
            }

            if (_manualCenter.Value)
            {
                _center = new Vector3(_centerX.Value, 0f, _centerZ.Value);
            }
            else
            {
                if (ZoneSystem.instance == null)
                {
                    return false;
                }

                // Looks for the temple closest to the world origin; on failure _centerReady stays
                // false and Update tries again on the next tick.
                if (!ZoneSystem.instance.FindClosestLocation(SpawnLocationName, Vector3.zero, out var location))
                {
                    return false;
                }

                _center = location.m_position;
            }

            // Circle mode needs only the center, and _islandCells stays empty.
            if (!_detectIsland.Value)
            {
                Log.LogInfo($"Spawn island: circle at ({_center.x:0}, {_center.z:0}), radius {_radius.Value:0} m");
                _centerReady = true;
                return true;
            }

            // No world generator yet: tries again next tick.
            if (WorldGenerator.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }

            MapIsland();
            _centerReady = true;
            return true;
        }

        // Flood fill from the center tile over tiles above sea level, up to MaxRadius. The land found,
        // widened by ShoreMargin, becomes the island.
        private void MapIsland()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The cell size is at least 1 m; SampleSize 4 with MaxRadius 800 gives limit = 200
            // cells and limitSqr = 40000.
            _cell = Mathf.Max(1f, _cellSize.Value);
            float sea = ZoneSystem.instance.m_waterLevel;
            int limit = Mathf.CeilToInt(_maxRadius.Value / _cell);
            int limitSqr = limit * limit;
            bool ring = false;

            var land = new HashSet<long>();
            var seen = new HashSet<long>();
            var queue = new Queue<long>();
            // Breadth-first walk from cell (0, 0); seen marks cells already queued, so no cell is
            // sampled twice.
            seen.Add(Key(0, 0));
            queue.Enqueue(Key(0, 0));

            while (queue.Count > 0)
            {
                long k = queue.Dequeue();
                int ix = (int)(k >> 32), iz = (int)k;
                float h = WorldGenerator.instance.GetHeight(_center.x + ix * _cell, _center.z + iz * _cell);
                // The land.Count test lets the very first cell count as land even below sea level,
                // so land always holds at least the start cell and the walk always begins.
                if (h <= sea && land.Count > 0)
                {
                    continue; // sea outside the island: neither counted nor walked
                }

                land.Add(k);
                for (int d = 0; d < 4; d++)
                {
                    int nx = ix + (d == 0 ? 1 : d == 1 ? -1 : 0);
                    int nz = iz + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    // Neighbours outside the MaxRadius circle are not queued; ring records that
                    // the cut happened.
                    if (nx * nx + nz * nz > limitSqr)
                    {
                        ring = true;
                        continue;
                    }

                    long nk = Key(nx, nz);
                    if (seen.Add(nk))
                    {
                        queue.Enqueue(nk);
                    }
                }
            }

            // Shore margin around every land tile, so piers and the sand are included too.
            int shore = Mathf.CeilToInt(Mathf.Max(0f, _shoreMargin.Value) / _cell);
            // The margin in whole cells is rounded up: ShoreMargin 12 with 4 m cells gives shore
            // 3, a disc of 29 offsets (dx² + dz² ≤ 9), while ShoreMargin 0 keeps only the land
            // cells.
            int shoreSqr = shore * shore;
            foreach (long k in land)
            {
                int ix = (int)(k >> 32), iz = (int)k;
                for (int dx = -shore; dx <= shore; dx++)
                {
                    for (int dz = -shore; dz <= shore; dz++)
                    {
                        if (dx * dx + dz * dz <= shoreSqr)
                        {
                            _islandCells.Add(Key(ix + dx, iz + dz));
                        }
                    }
                }
            }

            // The land area is the cell count times the cell area; 1000 cells of 4 m give 16000
            // m2.
            Log.LogInfo($"Spawn island found from ({_center.x:0}, {_center.z:0}): {land.Count * _cell * _cell:0} m2 of land, {watch.ElapsedMilliseconds} ms");
            if (ring)
            {
                Log.LogWarning($"The detection reached MaxRadius: the spawn island seems joined to other land. It was cut at {_maxRadius.Value} m.");
            }

            // Exported after _islandCells is complete, because the map's bounds come from it.
            ExportIsland(land);
        }

        // Writes the detected island as text into the config folder: a header line, then one line per
        // row from north to south; #: land, +: within the shore margin, .: sea.
        private void ExportIsland(HashSet<long> land)
        {
            // The bounds come from _islandCells, which holds every land cell, so the set is never
            // empty here: the start cell is always land and offset (0, 0) always passes the margin
            // test.
            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (long k in _islandCells)
            {
                int ix = (int)(k >> 32), iz = (int)k;
                minX = Math.Min(minX, ix); maxX = Math.Max(maxX, ix);
                minZ = Math.Min(minZ, iz); maxZ = Math.Max(maxZ, iz);
            }

            var text = new StringBuilder();
            text.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "center={0:0.##},{1:0.##} cell={2} minX={3} minZ={4} width={5} height={6}",
                _center.x, _center.z, _cell, minX, minZ, maxX - minX + 1, maxZ - minZ + 1));
            // Rows run from the largest Z index down to the smallest; the header's width and
            // height are the grid's cell counts.
            for (int iz = maxZ; iz >= minZ; iz--)
            {
                for (int ix = minX; ix <= maxX; ix++)
                {
                    long k = Key(ix, iz);
                    text.Append(land.Contains(k) ? '#' : _islandCells.Contains(k) ? '+' : '.');
                }

                text.AppendLine();
            }

            string path = Path.Combine(Paths.ConfigPath, "HearthAndHome_island.txt");
            try
            {
                // A write failure is only logged; the island is already held in memory.
                File.WriteAllText(path, text.ToString());
                Log.LogInfo("Island map saved to " + path);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not save the island map: " + e.Message);
            }
        }

        // The stored outline: row i is the Z cell MinZ + i, each row a list of X cell spans.
        private void LoadBakedIsland()
        {
            // The stored center and cell size replace any earlier values; the manual center is not
            // used.
            _center = new Vector3(IslandData.CenterX, 0f, IslandData.CenterZ);
            _cell = IslandData.CellSize;

            for (int i = 0; i < IslandData.Rows.Length; i++)
            {
                int iz = IslandData.MinZ + i;
                foreach (var span in IslandData.Rows[i].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The dash is searched from index 1 so that a leading minus is not taken as
                    // the separator: "-4-0" gives from -4 and to 0, and "-2--2" gives from -2 and
                    // to -2.
                    int dash = span.IndexOf('-', 1);
                    int from = int.Parse(span.Substring(0, dash), CultureInfo.InvariantCulture);
                    int to = int.Parse(span.Substring(dash + 1), CultureInfo.InvariantCulture);

                    // Spans include both ends, so "58-67" adds 10 cells.
                    for (int ix = from; ix <= to; ix++)
                    {
                        _islandCells.Add(Key(ix, iz));
                    }
                }
            }

            Log.LogInfo($"Stored spawn island loaded: {_islandCells.Count} cells from ({_center.x:0}, {_center.z:0})");
        }

        private bool InSpawnArea(Vector3 pos)
        {
            // A shape drawn in the area editor takes over.
            if (AreaService.HasLayer(AreaMap.Fire))
            {
                return AreaService.Inside(AreaMap.Fire, pos);
            }
            // Circle test on X and Z only, with height ignored; for radius 150, a point at (100,
            // 100) from the center gives 20000 ≤ 22500 and is inside.
            if (!_bakedIsland.Value && !_detectIsland.Value)
            {
                float ox = pos.x - _center.x, oz = pos.z - _center.z;
                return ox * ox + oz * oz <= _radius.Value * _radius.Value;
            }

            // Rounding makes cell i cover offsets from (i − 0.5)·_cell to (i + 0.5)·_cell; with 4
            // m cells, a point 5 m east gives 1.25, which is cell 1.
            int ix = Mathf.RoundToInt((pos.x - _center.x) / _cell);
            int iz = Mathf.RoundToInt((pos.z - _center.z) / _cell);
            return _islandCells.Contains(Key(ix, iz));
        }

        /// <summary>
        /// Packs two ints into one long, with ix in the high 32 bits and iz in the low 32 bits; iz
        /// goes through uint so that a negative iz does not spill into ix, and Key(-1, -2) unpacks
        /// back to -1 and -2.
        /// </summary>
        private static long Key(int ix, int iz) => ((long)ix << 32) | (uint)iz;

        private void Refuel()
        {
            // Reads ZDOMan's private m_objectsByID through reflection and visits every object in
            // that dictionary.
            var dict = (Dictionary<ZDOID, ZDO>)ObjectsByIdField.GetValue(ZDOMan.instance);
            // A single timestamp in ticks is used for the whole pass.
            long now = ZNet.instance.GetTime().Ticks;

            int lights = 0;
            _fires.Clear();
            _beds.Clear();

            foreach (var zdo in dict.Values)
            {
                int prefab = zdo.GetPrefab();

                bool bath = _baths.Value && _bathPrefabs.ContainsKey(prefab);
                bool light = _lights.Value && _lightPrefabs.ContainsKey(prefab);
                bool fire = _bedFires.Value && _firePrefabs.ContainsKey(prefab);
                // Beds are matched whatever the switches say, because fires need them.
                bool bed = _bedHashes.Contains(prefab);

                if (!bath && !light && !fire && !bed)
                {
                    continue;
                }

                Vector3 pos = zdo.GetPosition();
                if (!InSpawnArea(pos))
                {
                    continue;
                }

                // Beds are recorded before the creator check, so any bed in the area counts
                // whether a player built it or not; a bed outside the area is never recorded, even
                // when it stands beside a fire inside it.
                if (bed)
                {
                    _beds.Add(pos);
                    continue;
                }

                // A creator of 0 marks a piece that no player built.
                if (_onlyPlayerBuilt.Value && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                {
                    continue;
                }

                if (bath)
                {
                    if (TopUp(zdo, _bathPrefabs[prefab], now))
                    {
                        lights++;
                    }
                }
                else if (fire)
                {
                    // Fires wait for the second pass, because a bed may come later in the
                    // dictionary than its fire.
                    _fires.Add(zdo);
                }
                else if (TopUp(zdo, _lightPrefabs[prefab], now))
                {
                    lights++;
                }
            }

            int warmFires = 0;
            // Squared distance avoids a square root; BedDistance 10 gives 100, so a bed offset (6,
            // 0, 8) from a fire, exactly 10 m, still counts.
            float bedDistSqr = _bedDistance.Value * _bedDistance.Value;
            foreach (var zdo in _fires)
            {
                if (_requireBed.Value && !HasBedNear(zdo.GetPosition(), bedDistSqr))
                {
                    continue;
                }

                if (TopUp(zdo, _firePrefabs[zdo.GetPrefab()], now))
                {
                    warmFires++;
                }
            }

            // Logs only when something was actually refuelled; the lights count includes hot tubs.
            if (lights > 0 || warmFires > 0)
            {
                Log.LogDebug($"Refueled: {lights} lights, {warmFires} fires");
            }
        }

        // Always stamps the last time; writes full fuel only when below maximum and then returns true.
        private static bool TopUp(ZDO zdo, float maxFuel, long now)
        {
            zdo.Set(ZDOVars.s_lastTime, now);
            // A value within 0.01 of the maximum counts as full: with maxFuel 6, fuel of 5.995 is
            // left as it is, while 5.98 is raised to 6.
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) >= maxFuel - 0.01f)
            {
                return false;
            }

            zdo.Set(ZDOVars.s_fuel, maxFuel);
            return true;
        }

        private bool HasBedNear(Vector3 pos, float maxDistSqr)
        {
            // Linear scan over the beds found in this pass; when there are no beds, no fire
            // qualifies while RequireBedNearby is on.
            foreach (var bed in _beds)
            {
                if ((bed - pos).sqrMagnitude <= maxDistSqr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on commas, trims, lowercases and drops empty names: " Bed, ,piece_bed02" gives
        /// {bed, piece_bed02}, and null gives an empty set.
        /// </summary>
        private static HashSet<string> SplitNames(string list)
        {
            var set = new HashSet<string>();
            foreach (var name in (list ?? "").Split(','))
            {
                string trimmed = name.Trim().ToLowerInvariant();
                if (trimmed.Length > 0)
                {
                    set.Add(trimmed);
                }
            }

            return set;
        }

        /// <summary>
        /// Resolved once, when the class is first used; Refuel casts its value to the dictionary
        /// type.
        /// </summary>
        private static readonly FieldInfo ObjectsByIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    }
}
