/*
 * Keeps named groups of 8 m map cells per layer in memory, reads and writes them as a line-based
 * text file, and answers whether a world position lies inside a layer. AreaMap parses, indexes and
 * serialises the cells, while the static AreaService drives it from the game's update loop: it
 * opens the file for the current server world, reloads it when its write time changes, and adds
 * regions that other mods seed once a world is open. One mod in the process is elected to host a
 * local editor server, which gets the file's text, a rendered map and a read-only limit region
 * built from the spawn-lock file. Text saved from the editor goes through Apply, which replaces
 * the file and the live map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace BraleRex
{
    // Named areas grouped by layer. Cells are 8 m squares, keyed with x in the high
    // and z in the low 32 bits.
    internal sealed class AreaMap
    {
        /// <summary>
        /// Cell edge in world metres; CellOf divides by it, so a MaxCell of 1500 covers 12000 m
        /// either side of the origin.
        /// </summary>
        internal const float CellSize = 8f;
        internal const int MaxCell = 1500;
        /// <summary>
        /// Cap on the total width of all row ranges in one file, counted in Parse before the cells
        /// are expanded, so a hostile range cannot allocate without bound.
        /// </summary>
        internal const int MaxCells = 2000000;
        /// <summary>
        /// First line every area file must carry; Parse rejects a file without it and the editor
        /// host writes it alone when no file exists yet.
        /// </summary>
        internal const string Header = "bralerex 1";

        /// <summary>
        /// The list of areas is the source of truth; byLayer is derived from it and is stale until
        /// Rebuild runs after any change to this list.
        /// </summary>
        internal readonly List<Area> Areas = new List<Area>();
        /// <summary>
        /// Union of the cells of every area per layer, so two areas on the same layer are queried
        /// as one set and a lookup costs one hash probe.
        /// </summary>
        private readonly Dictionary<string, HashSet<long>> byLayer =
            new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);

        /// <summary>
        /// Example: x = 3, z = -1 gives 0x00000003FFFFFFFF; the cast through uint keeps a negative
        /// z from sign-extending and overwriting the x half.
        /// </summary>
        internal static long Key(int x, int z)
        {
            return ((long)x << 32) | (uint)z;
        }
        internal static int KeyX(long k)
        {
            // The arithmetic shift returns the signed x from the high half, so KeyX(Key(-5, 7)) is
            // -5.
            return (int)(k >> 32);
        }
        internal static int KeyZ(long k)
        {
            // Truncating to int keeps the low 32 bits and reinterprets them as signed, undoing the
            // uint cast in Key.
            return (int)k;
        }
        internal static int CellOf(float v)
        {
            // Floor rather than a cast, so negative positions fall into the cell below: -0.5 / 8 =
            // -0.0625 floors to -1, where a cast would give 0 and merge two cells at the origin.
            return (int)Math.Floor(v / CellSize);
        }

        internal const string Build = "build";
        internal const string Limit = "limit";
        internal const string Fire = "fire";

        // Older files wrote the layers' previous names.
        internal static string LayerId(string layer)
        {
            // Unknown names pass through unchanged, so every caller gets the current name for an
            // old one and any other layer as given.
            switch (layer)
            {
                case "obra": return Build;
                case "limite": return Limit;
                case "fogo": return Fire;
            }
            return layer;
        }

        /// <summary>
        /// The layer is passed through LayerId, so a caller using an old name still finds the
        /// current layer; a layer that was never built answers false.
        /// </summary>
        internal bool Contains(string layer, float x, float z)
        {
            HashSet<long> cells;
            return byLayer.TryGetValue(LayerId(layer), out cells) && cells.Contains(Key(CellOf(x), CellOf(z)));
        }

        internal bool HasLayer(string layer)
        {
            HashSet<long> cells;
            return byLayer.TryGetValue(LayerId(layer), out cells) && cells.Count > 0;
        }

        internal int Count(string layer)
        {
            HashSet<long> cells;
            return byLayer.TryGetValue(LayerId(layer), out cells) ? cells.Count : 0;
        }

        /// <summary>
        /// Must run after Areas changes, since Contains, HasLayer and Count read only byLayer;
        /// Parse, RunSeeds and Apply all call it before the map is used.
        /// </summary>
        internal void Rebuild()
        {
            byLayer.Clear();
            foreach (Area a in Areas)
            {
                HashSet<long> cells;
                if (!byLayer.TryGetValue(a.Layer, out cells))
                {
                    byLayer[a.Layer] = cells = new HashSet<long>();
                }
                cells.UnionWith(a.Cells);
            }
        }

        /// <summary>
        /// Only lowercase ASCII letters, digits and hyphens, up to 24 characters, so a layer is a
        /// single token and never contains the space that Parse splits on or the comma used in the
        /// announced layer list.
        /// </summary>
        private static bool ValidLayer(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 24)
            {
                return false;
            }
            foreach (char c in s)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Format after the header: "area &lt;layer&gt; [name]", then "r &lt;z&gt;
        /// &lt;x&gt;|&lt;x1&gt;-&lt;x2&gt; ...", then "end"; blank lines and lines starting with
        /// '#' are skipped. Any other line, a nested area or a missing end throws
        /// InvalidDataException carrying the line number.
        /// </summary>
        internal static AreaMap Parse(TextReader reader)
        {
            AreaMap map = new AreaMap();
            string line = reader.ReadLine();
            if (line == null || line.Trim() != Header)
            {
                throw new InvalidDataException("Not an area file.");
            }
            Area current = null;
            int cells = 0;
            // Counts physical lines from 1 for the header, so error messages give the line as it
            // appears in the file.
            int n = 1;
            while ((line = reader.ReadLine()) != null)
            {
                n++;
                line = line.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                if (line.StartsWith("area ", StringComparison.Ordinal))
                {
                    if (current != null)
                    {
                        throw new InvalidDataException("Line " + n + ": area without end.");
                    }
                    string rest = line.Substring(5).Trim();
                    int sp = rest.IndexOf(' ');
                    // The old layer name is mapped before validation, so files with the previous
                    // layer names still load and are stored under the new ones.
                    string layer = LayerId(sp < 0 ? rest : rest.Substring(0, sp));
                    if (!ValidLayer(layer))
                    {
                        throw new InvalidDataException("Line " + n + ": invalid layer.");
                    }
                    // Everything after the first space is the name, so names may contain spaces;
                    // an area with no name gets an empty string rather than null.
                    current = new Area { Layer = layer, Name = sp < 0 ? "" : rest.Substring(sp + 1).Trim() };
                    if (current.Name.Length > 60)
                    {
                        current.Name = current.Name.Substring(0, 60);
                    }
                    continue;
                }
                if (line == "end")
                {
                    if (current == null)
                    {
                        throw new InvalidDataException("Line " + n + ": end without area.");
                    }
                    if (current.Cells.Count > 0)
                    {
                        // An area whose block has no row lines is dropped here, matching Write,
                        // which never writes an empty area.
                        map.Areas.Add(current);
                    }
                    current = null;
                    continue;
                }
                // A row line outside an area block does not match here and reaches the "not
                // understood" error below.
                if (line.StartsWith("r ", StringComparison.Ordinal) && current != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int z = ParseInt(parts[1], n);
                    for (int i = 2; i < parts.Length; i++)
                    {
                        // The hyphen is searched from index 1 so a leading minus sign is not taken
                        // as the separator: "-3--1" splits at index 2 into -3 and -1, while "-3"
                        // has no separator and stands for one cell.
                        int dash = parts[i].IndexOf('-', 1);
                        int from = ParseInt(dash < 0 ? parts[i] : parts[i].Substring(0, dash), n);
                        int to = dash < 0 ? from : ParseInt(parts[i].Substring(dash + 1), n);
                        // A reversed range such as "5-2" is rejected rather than read as empty.
                        if (to < from || Math.Abs(z) > MaxCell || Math.Abs(from) > MaxCell || Math.Abs(to) > MaxCell)
                        {
                            throw new InvalidDataException("Line " + n + ": cell outside the world.");
                        }
                        // The running total counts range widths across the whole file, including
                        // overlaps, and is checked before the cells are added; e.g. "r 0
                        // -1500-1500" adds 3001.
                        cells += to - from + 1;
                        if (cells > MaxCells)
                        {
                            throw new InvalidDataException("Too many cells.");
                        }
                        for (int x = from; x <= to; x++)
                        {
                            current.Cells.Add(Key(x, z));
                        }
                    }
                    continue;
                }
                throw new InvalidDataException("Line " + n + ": not understood.");
            }
            if (current != null)
            {
                throw new InvalidDataException("The last area has no end.");
            }
            map.Rebuild();
            return map;
        }

        private static int ParseInt(string s, int line)
        {
            int value;
            // Only an optional leading sign and digits are accepted, in the invariant culture, so
            // no spaces, separators or decimal points slip through.
            if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            {
                throw new InvalidDataException("Line " + line + ": bad number.");
            }
            return value;
        }

        internal string Write()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (Area area in Areas)
            {
                // Skipped so Write never emits an area block without rows.
                if (area.Cells.Count == 0)
                {
                    continue;
                }
                sb.Append("area ").Append(area.Layer);
                // Line breaks in the name become spaces because Parse reads the name to the end of
                // its line; a break would start a line it does not understand.
                string name = (area.Name ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
                if (name.Length > 0)
                {
                    sb.Append(' ').Append(name);
                }
                sb.Append('\n');
                // Cells are grouped by z into rows, and the sorted dictionary gives ascending z so
                // the same areas always write the same text.
                SortedDictionary<int, List<int>> rows = new SortedDictionary<int, List<int>>();
                foreach (long k in area.Cells)
                {
                    List<int> row;
                    if (!rows.TryGetValue(KeyZ(k), out row))
                    {
                        rows[KeyZ(k)] = row = new List<int>();
                    }
                    row.Add(KeyX(k));
                }
                foreach (KeyValuePair<int, List<int>> pair in rows)
                {
                    pair.Value.Sort();
                    sb.Append("r ").Append(pair.Key.ToString(CultureInfo.InvariantCulture));
                    int start = pair.Value[0];
                    int end = start;
                    // The loop runs one past the end so the last run is flushed; e.g. xs 3, 4, 5,
                    // 9 in row 2 write "r 2 3-5 9", and a single cell writes no range.
                    for (int i = 1; i <= pair.Value.Count; i++)
                    {
                        if (i < pair.Value.Count && pair.Value[i] == end + 1)
                        {
                            end = pair.Value[i];
                            continue;
                        }
                        sb.Append(' ').Append(start.ToString(CultureInfo.InvariantCulture));
                        if (end != start)
                        {
                            sb.Append('-').Append(end.ToString(CultureInfo.InvariantCulture));
                        }
                        // Starts the next run from the cell that broke the sequence; on the extra
                        // final pass there is no such cell.
                        if (i < pair.Value.Count)
                        {
                            start = end = pair.Value[i];
                        }
                    }
                    sb.Append('\n');
                }
                sb.Append("end\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The text is written fully to a temporary file first, so a failed write leaves the
        /// existing file untouched.
        /// </summary>
        internal void Save(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string temp = path + ".tmp";
            File.WriteAllText(temp, Write(), new UTF8Encoding(false));
            // File.Move throws if the target exists, so the old backup is deleted and the current
            // file moved aside before the new one takes its name; the last saved version stays as
            // ".previous".
            if (File.Exists(path))
            {
                string previous = path + ".previous";
                if (File.Exists(previous))
                {
                    File.Delete(previous);
                }
                File.Move(path, previous);
            }
            File.Move(temp, path);
        }

        internal static AreaMap Load(string path)
        {
            // Any parse error passes out as an exception; callers catch it and keep their previous
            // map.
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8))
            {
                return Parse(reader);
            }
        }
    }

    // Any mod that wants an area drawn asks here. The work is deferred until a world
    // is open, and each seed names its layer, so a region the player has drawn by hand
    // is never replaced.
    internal static class AreaService
    {
        /// <summary>
        /// One area requested by another mod: Cells builds the region lazily, and Done marks that
        /// this world no longer needs it.
        /// </summary>
        private sealed class Seed
        {
            internal string Layer;
            internal string Name;
            internal Func<HashSet<long>> Cells;
            internal bool Done;
        }

        private static readonly List<Seed> seeds = new List<Seed>();

        /// <summary>
        /// The seed is only queued here; it is applied by RunSeeds once a world is open and a map
        /// exists, and only if the layer is still empty then.
        /// </summary>
        internal static void AddSeed(string layer, string name, Func<HashSet<long>> cells)
        {
            layer = AreaMap.LayerId(layer);
            seeds.Add(new Seed { Layer = layer, Name = name, Cells = cells });
            Announce(layer);
        }

        // One host is elected and shared across the mods' assemblies. The others
        // still apply areas; two servers must not.
        private const string HostKey = "BraleRex.EditorHost";
        private const int FirstPort = 29460;

        /// <summary>
        /// Starts from the layers the mods announced and adds the limit layer when an assembly
        /// named SpawnIslandLock is loaded, since that region comes from its file, not from a seed.
        /// </summary>
        private static string LayersShown()
        {
            string s = AppDomain.CurrentDomain.GetData(LayersKey) as string ?? "";
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "SpawnIslandLock")
                {
                    s = s.Length == 0 ? AreaMap.Limit : s + "," + AreaMap.Limit;
                    break;
                }
            }
            return s;
        }
        /// <summary>
        /// Key of a comma-separated list of layer names in the AppDomain's data, shared by every
        /// assembly in the process.
        /// </summary>
        private const string LayersKey = "BraleRex.Layers";

        // Each mod announces the layers it makes in data shared by the whole domain.
        // The announcements are read back when the page is written.
        private static void Announce(string layer)
        {
            // Locking on the AppDomain type object, which every assembly sees as the same object,
            // serialises the read-modify-write with other mods doing the same; ChooseHost uses the
            // same lock.
            bool got = false;
            try
            {
                Monitor.Enter(typeof(AppDomain), ref got);
                string text = AppDomain.CurrentDomain.GetData(LayersKey) as string ?? "";
                // Commas wrap both sides so only whole names match; with "build,fire", "fire" is
                // found as ",fire," but "fir" is not.
                if (("," + text + ",").Contains("," + layer + ","))
                {
                    return;
                }
                AppDomain.CurrentDomain.SetData(LayersKey, text.Length == 0 ? layer : text + "," + layer);
            }
            finally
            {
                if (got)
                {
                    Monitor.Exit(typeof(AppDomain));
                }
            }
        }

        private static ManualLogSource log;
        private static string mod;
        /// <summary>
        /// The world whose file is open; Update compares it with the live world to detect a change
        /// and clears it when no server world exists.
        /// </summary>
        private static World world;
        /// <summary>
        /// The world the editor page was last filled in for, so the page text is rebuilt only when
        /// the world changes.
        /// </summary>
        private static World htmlWorld;
        private static string folder;
        private static string areasPath;
        private static string cacheBase;
        private static string lockedPath;
        /// <summary>
        /// Last write time seen for the area file; Poll reloads only when the file's time differs,
        /// and the code's own saves record their time here so they are not read back.
        /// </summary>
        private static DateTime stamp;
        private static DateTime lockedStamp;
        private static float nextPoll;
        private static float nextRender;
        private static EditorServer server;
        private static WorldMapRenderer renderer;
        private static bool hostChecked;
        private static bool isHost;

        internal static AreaMap Current { get; private set; }

        /// <summary>
        /// Must run before Update does anything, since Update returns early while the log is unset.
        /// </summary>
        internal static void Init(string modName, ManualLogSource logSource)
        {
            mod = modName;
            log = logSource;
            folder = Path.Combine(Paths.ConfigPath, "BraleRex");
        }

        internal static bool Inside(string layer, Vector3 p)
        {
            // Current is read once into a local, so a map replaced by Poll or Apply meanwhile
            // cannot be seen half way.
            AreaMap map = Current;
            return map != null && map.Contains(layer, p.x, p.z);
        }

        internal static bool HasLayer(string layer)
        {
            AreaMap map = Current;
            return map != null && map.HasLayer(layer);
        }

        // Called from the mods' own update, always on the main thread.
        internal static void Update()
        {
            if (log == null)
            {
                return;
            }
            // Off a server or outside a world, the map and the editor's map image are dropped, so
            // Inside answers false and a later world opens afresh.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null)
            {
                if (world != null)
                {
                    world = null;
                    Current = null;
                    if (server != null)
                    {
                        server.MapPath = null;
                    }
                }
                return;
            }
            if (world != ZNet.World)
            {
                OpenWorld(ZNet.World);
            }
            // The file's write time is checked at most every two seconds of real time, independent
            // of the game's time scale.
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + 2f;
                Poll();
            }
            // Seeds run after Poll so a file edited outside the game is read first and its layers
            // take precedence over the seeds.
            RunSeeds();
            if (!hostChecked)
            {
                ChooseHost();
            }
            if (isHost)
            {
                Host();
            }
        }

        /// <summary>
        /// Any character other than a letter, digit, hyphen or underscore becomes an underscore, so
        /// the world name can be used in a file name; an empty or null name becomes "world".
        /// </summary>
        private static string Sanitize(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return sb.Length == 0 ? "world" : sb.ToString();
        }

        private static void OpenWorld(World w)
        {
            world = w;
            // The world's uid is added so two worlds with the same name keep separate files.
            string name = Sanitize(w.m_name) + "-" + w.m_uid.ToString(CultureInfo.InvariantCulture);
            areasPath = Path.Combine(folder, name + ".areas");
            cacheBase = Path.Combine(Path.Combine(folder, "cache"), name);
            lockedPath = Path.Combine(Paths.ConfigPath, "SpawnIslandLock.area.txt");
            // Resetting both stamps forces the new world's files to be read, and clearing Done
            // lets every seed be tried again for this world.
            stamp = lockedStamp = DateTime.MinValue;
            Current = null;
            foreach (Seed s in seeds)
            {
                s.Done = false;
            }
            nextPoll = 0f;
            Poll();
        }

        private static void Poll()
        {
            try
            {
                if (File.Exists(areasPath))
                {
                    // The stamp is updated before loading, so a file that fails to parse is not
                    // parsed again every two seconds; it is retried only after its next change.
                    DateTime t = File.GetLastWriteTimeUtc(areasPath);
                    if (t != stamp)
                    {
                        stamp = t;
                        Current = AreaMap.Load(areasPath);
                        log.LogInfo("Areas loaded: " + Summary(Current));
                        if (server != null)
                        {
                            server.AreasText = File.ReadAllText(areasPath);
                        }
                    }
                }
                else if (Current == null)
                {
                    Current = new AreaMap();
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Area file not read (" + e.Message + "); keeping the previous areas.");
            }
            if (server != null)
            {
                PollLocked();
            }
        }

        /// <summary>
        /// Counts areas, not cells, per layer in name order; e.g. two build areas and one fire area
        /// give "2 build, 1 fire".
        /// </summary>
        private static string Summary(AreaMap map)
        {
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
            foreach (Area area in map.Areas)
            {
                int n;
                counts.TryGetValue(area.Layer, out n);
                counts[area.Layer] = n + 1;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                parts.Add(pair.Value + " " + pair.Key);
            }
            return parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray());
        }

        private static void RunSeeds()
        {
            AreaMap map = Current;
            if (map == null)
            {
                return;
            }
            bool changed = false;
            foreach (Seed seed in seeds)
            {
                if (seed.Done)
                {
                    continue;
                }
                // A layer already present in the map, whether drawn by hand or seeded before, is
                // never overwritten; the seed is simply retired for this world.
                if (map.HasLayer(seed.Layer))
                {
                    seed.Done = true;
                    continue;
                }
                HashSet<long> cells;
                try
                {
                    cells = seed.Cells();
                }
                catch (Exception e)
                {
                    log.LogWarning("Area seed " + seed.Layer + ": " + e.Message);
                    // A seed that throws is not retried in this world, so one failing mod does not
                    // log a warning every frame.
                    seed.Done = true;
                    continue;
                }
                if (cells == null)
                {
                    continue; // not ready yet; try again next time
                }
                // An empty result retires the seed without adding an area, so the layer stays
                // empty and the file is left alone.
                seed.Done = true;
                if (cells.Count == 0)
                {
                    continue;
                }
                Area area = new Area { Layer = seed.Layer, Name = seed.Name };
                area.Cells.UnionWith(cells);
                map.Areas.Add(area);
                changed = true;
                log.LogInfo("Areas: started layer " + seed.Layer + " with " + seed.Name + " (" + cells.Count + " cells).");
            }
            if (changed)
            {
                map.Rebuild();
                try
                {
                    map.Save(areasPath);
                    // Recording the write time of this save keeps the next Poll from reloading the
                    // file just written.
                    stamp = File.GetLastWriteTimeUtc(areasPath);
                    if (server != null)
                    {
                        server.AreasText = File.ReadAllText(areasPath);
                    }
                }
                catch (Exception e)
                {
                    log.LogWarning("Area file not saved: " + e.Message);
                }
            }
        }

        private static void ChooseHost()
        {
            hostChecked = true;
            AppDomain domain = AppDomain.CurrentDomain;
            bool got = false;
            try
            {
                Monitor.Enter(typeof(AppDomain), ref got);
                // The first mod to reach this sets its own name, and every mod then compares the
                // stored name with its own, so exactly one mod per process sees itself as host.
                if (domain.GetData(HostKey) == null)
                {
                    domain.SetData(HostKey, mod);
                }
                isHost = (domain.GetData(HostKey) as string) == mod;
            }
            finally
            {
                if (got)
                {
                    Monitor.Exit(typeof(AppDomain));
                }
            }
        }

        private static void Host()
        {
            if (server == null)
            {
                // Up to ten consecutive ports are tried from FirstPort, and any exception from the
                // server's constructor moves on to the next port.
                for (int port = FirstPort; port < FirstPort + 10 && server == null; port++)
                {
                    try
                    {
                        server = new EditorServer(port, Path.Combine(folder, "editor.token"));
                    }
                    catch (Exception)
                    {
                        server = null;
                    }
                }
                if (server == null)
                {
                    log.LogWarning("Area editor not started: no free local port.");
                    // hostChecked stays set, so this mod does not try to host again until Stop
                    // resets the election.
                    isHost = false;
                    return;
                }
                // Without a file yet, the editor starts from the bare header, which Parse accepts
                // as an empty map.
                server.AreasText = File.Exists(areasPath) ? File.ReadAllText(areasPath) : AreaMap.Header + "\n";
                WriteShortcut();
                log.LogInfo("Area editor ready at " + server.Address);
            }
            // The page gets the world's name and the layers the mods announced.
            if (htmlWorld != world)
            {
                htmlWorld = world;
                // The world name is HTML-encoded before it goes into the page; the layer list
                // needs no encoding because ValidLayer limits names to letters, digits and
                // hyphens.
                server.Html = EditorHtml()
                    .Replace("__WORLD__", WebUtility.HtmlEncode(world.m_name))
                    .Replace("__LAYERS__", LayersShown());
            }
            // A map image already cached for this world is handed to the server directly;
            // otherwise a render starts only when no earlier render is still running.
            if (WorldMapRenderer.Cached(cacheBase))
            {
                server.MapPath = cacheBase;
            }
            else if (renderer == null || renderer.Finished)
            {
                // The map is rendered at most every thirty seconds, once the minimap exists.
                if (Time.unscaledTime >= nextRender)
                {
                    nextRender = Time.unscaledTime + 30f;
                    if (Minimap.instance != null)
                    {
                        renderer = WorldMapRenderer.Start(cacheBase, log);
                    }
                }
            }
            // Apply is passed as the callback for saved text; it returns null on success or a
            // message to show otherwise.
            server.Tick(Apply);
        }

        private static string EditorHtml()
        {
            try
            {
                // The page is the embedded resource "BraleRex.editor.html"; any failure to read it
                // is logged and leaves a short placeholder text as the page.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BraleRex.editor.html"))
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Area editor page missing: " + e.Message);
                return "Area editor page missing.";
            }
        }

        private static void WriteShortcut()
        {
            try
            {
                Directory.CreateDirectory(folder);
                // The page only redirects to the server's address, giving a file in the config
                // folder that opens the editor in a browser.
                string html = "<!DOCTYPE html><meta charset=\"utf-8\"><title>Area editor</title>" +
                    "<meta http-equiv=\"refresh\" content=\"0;url=" + server.Address + "\">" +
                    "<a href=\"" + server.Address + "\">Open the area editor</a>";
                File.WriteAllText(Path.Combine(folder, "Area editor.html"), html, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                log.LogWarning("Area editor shortcut: " + e.Message);
            }
        }

        // The island lock, shown read-only as its own area.
        private static void PollLocked()
        {
            try
            {
                if (!File.Exists(lockedPath))
                {
                    server.LockedText = "";
                    return;
                }
                DateTime t = File.GetLastWriteTimeUtc(lockedPath);
                // The lock file is converted again only when its write time changes; a missing
                // file clears the locked text every poll.
                if (t == lockedStamp)
                {
                    return;
                }
                lockedStamp = t;
                server.LockedText = LockedAsAreas(File.ReadAllLines(lockedPath));
            }
            catch (Exception e)
            {
                log.LogWarning("Limit area not read: " + e.Message);
            }
        }

        private static string LockedAsAreas(string[] lines)
        {
            // The file holds an origin x on its first line, an origin z on the second, then one
            // "ex,ez" pair per line in 8 m steps from that origin; fewer than three lines show
            // nothing.
            if (lines.Length < 3)
            {
                return "";
            }
            float ox = float.Parse(lines[0].Trim(), CultureInfo.InvariantCulture);
            float oz = float.Parse(lines[1].Trim(), CultureInfo.InvariantCulture);
            Area area = new Area { Layer = AreaMap.Limit, Name = "Spawn Island Lock" };
            for (int i = 2; i < lines.Length; i++)
            {
                string s = lines[i].Trim();
                int c = s.IndexOf(',');
                // Lines without a comma, or with it first, are skipped; a number that does not
                // parse throws and is logged by PollLocked.
                if (c <= 0)
                {
                    continue;
                }
                int ex = int.Parse(s.Substring(0, c), CultureInfo.InvariantCulture);
                int ez = int.Parse(s.Substring(c + 1), CultureInfo.InvariantCulture);
                // The added metre puts the sample point inside its 8 m cell rather than on the
                // edge, so rounding cannot push it into the neighbouring cell; e.g. origin 0 and
                // ex = 2 give 17 m, which is cell 2.
                area.Cells.Add(AreaMap.Key(AreaMap.CellOf(ox + ex * 8f + 1f), AreaMap.CellOf(oz + ez * 8f + 1f)));
            }
            AreaMap map = new AreaMap();
            map.Areas.Add(area);
            // The region is written in the area file format, so the editor reads it like any other
            // area.
            return map.Write();
        }

        // Saved by the editor. The Limit layer is only shown read-only, so it is
        // never written to the file.
        private static string Apply(string text)
        {
            AreaMap map;
            try
            {
                // Text that fails to parse is answered with the error message and leaves the file
                // and the live map untouched.
                map = AreaMap.Parse(new StringReader(text));
            }
            catch (Exception e)
            {
                return "The areas were not saved: " + e.Message;
            }
            map.Areas.RemoveAll(a => a.Layer == AreaMap.Limit);
            map.Rebuild();
            try
            {
                map.Save(areasPath);
            }
            catch (Exception e)
            {
                return "The areas were not saved: " + e.Message;
            }
            // The live map is swapped only after the save succeeded, and the stamp keeps the next
            // Poll from reading the file back.
            stamp = File.GetLastWriteTimeUtc(areasPath);
            Current = map;
            server.AreasText = File.ReadAllText(areasPath);
            log.LogInfo("Areas saved from the editor: " + Summary(map));
            return null;
        }

        internal static void Stop()
        {
            if (server != null)
            {
                // The server is disposed before the host key is released, so a newly elected host
                // can bind a port this one held.
                server.Dispose();
                server = null;
            }
            // A later server of this mod starts empty, so the page and the limit area are given again.
            htmlWorld = null;
            lockedStamp = DateTime.MinValue;
            if (isHost)
            {
                try
                {
                    // Releasing the key lets another mod win the next election; a failure here is
                    // ignored so shutdown continues.
                    AppDomain.CurrentDomain.SetData(HostKey, null);
                }
                catch
                {
                }
            }
            isHost = false;
            // Resetting hostChecked makes the next Update hold a new election.
            hostChecked = false;
        }
    }
}
