/*
 * Builds the stand-in game world from a small text file: the world's name and uid, the water
 * level, the locations, the land as hills above the water, and the objects. It also fills the
 * prefab scene with a short catalogue and its localised names. The example host and the tests
 * both load their worlds through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Example
{
    public static class StandInWorld
    {
        /// <summary>
        /// Prefab, localisation token, localised name, maximum fuel (0: no Fireplace), infinite
        /// fuel, and whether it is a buildable piece.
        /// </summary>
        private static readonly object[][] Catalogue =
        {
            new object[] { "piece_groundtorch", "$piece_groundtorch", "Standing torch", 4f, false, true },
            new object[] { "piece_brazierfloor01", "$piece_brazierfloor01", "Standing brazier", 5f, false, true },
            new object[] { "fire_pit", "$piece_firepit", "Campfire", 10f, false, true },
            new object[] { "hearth", "$piece_hearth", "Hearth", 20f, false, true },
            new object[] { "bonfire", "$piece_bonfire", "Bonfire", 10f, false, true },
            new object[] { "bathtub", "$piece_bathtub", "Hot tub", 10f, false, true },
            new object[] { "bed", "$piece_bed", "Bed", 0f, false, true },
            new object[] { "piece_bed02", "$piece_bed02", "Dragon bed", 0f, false, true },
            new object[] { "eternal_flame", "$piece_eternal_flame", "Eternal flame", 10f, true, true },
            new object[] { "ruin_brazier", "", "", 5f, false, false },
        };

        /// <summary>
        /// The objects of the world last loaded, with their prefab names, in the file's order.
        /// </summary>
        public static readonly List<KeyValuePair<string, ZDO>> Objects = new List<KeyValuePair<string, ZDO>>();

        /// <summary>
        /// The prefabs that burn fuel, by name.
        /// </summary>
        public static readonly HashSet<string> Burning = new HashSet<string>();

        public static void Load(TextReader text)
        {
            World world = new World();
            ZoneSystem zone = new ZoneSystem();
            ZDOMan objects = new ZDOMan();
            List<float[]> land = new List<float[]>();
            Objects.Clear();
            string line;
            while ((line = text.ReadLine()) != null)
            {
                string[] p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#"))
                {
                    continue;
                }
                switch (p[0])
                {
                    case "world":
                        world.m_uid = long.Parse(p[1], CultureInfo.InvariantCulture);
                        world.m_name = string.Join(" ", p, 2, p.Length - 2);
                        break;
                    case "water":
                        zone.m_waterLevel = Number(p[1]);
                        break;
                    case "location":
                        zone.m_locations.Add(new LocationInstance { m_name = p[1], m_position = new Vector3(Number(p[2]), 0f, Number(p[3])) });
                        break;
                    case "land":
                        land.Add(new[] { Number(p[1]), Number(p[2]), Number(p[3]), Number(p[4]) });
                        break;
                    case "object":
                        ZDO zdo = objects.Create(p[1].GetStableHashCode(), new Vector3(Number(p[2]), 0f, Number(p[3])));
                        zdo.Set(ZDOVars.s_fuel, Number(p[4]));
                        zdo.Set(ZDOVars.s_creator, long.Parse(p[5], CultureInfo.InvariantCulture));
                        Objects.Add(new KeyValuePair<string, ZDO>(p[1], zdo));
                        break;
                    default:
                        throw new InvalidDataException("World file: not understood: " + line);
                }
            }
            float sea = zone.m_waterLevel;
            ZNet.instance = new ZNet();
            ZNet.World = world;
            ZDOMan.instance = objects;
            ZoneSystem.instance = zone;
            WorldGenerator.instance = new WorldGenerator { m_height = (x, z) => Height(land, sea, x, z) };
            Minimap.instance = new Minimap();
            FillScene();
        }

        /// <summary>
        /// The highest hill at that point, each falling in a straight line from its top to the
        /// water at its rim, over a sea floor 10 m below the water.
        /// </summary>
        private static float Height(List<float[]> land, float sea, float x, float z)
        {
            float h = sea - 10f;
            foreach (float[] hill in land)
            {
                float dx = x - hill[0], dz = z - hill[1];
                h = Math.Max(h, sea + (hill[3] - sea) * (1f - (float)Math.Sqrt(dx * dx + dz * dz) / hill[2]));
            }
            return h;
        }

        private static void FillScene()
        {
            ZNetScene.instance = new ZNetScene();
            Localization.instance = new Localization();
            Burning.Clear();
            foreach (object[] c in Catalogue)
            {
                List<MonoBehaviour> parts = new List<MonoBehaviour>();
                if ((float)c[3] > 0f)
                {
                    parts.Add(new Fireplace { m_maxFuel = (float)c[3], m_infiniteFuel = (bool)c[4] });
                    if (!(bool)c[4])
                    {
                        Burning.Add((string)c[0]);
                    }
                }
                if ((bool)c[5])
                {
                    parts.Add(new Piece { m_name = (string)c[1], m_icon = new Sprite { name = (string)c[0] } });
                    Localization.instance.m_words[((string)c[1]).Substring(1)] = (string)c[2];
                }
                ZNetScene.instance.m_prefabs.Add(new GameObject((string)c[0], parts.ToArray()));
            }
        }

        private static float Number(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
