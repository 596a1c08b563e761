/*
 * Stand-in for the game's server side (Valheim's own classes): the network and its world, the
 * object database, the prefab scene, fireplaces and pieces, localisation, the zone system and the
 * world generator. Each holds state that the host fills in, and its members answer from that
 * state; only the members the plugin calls, plus what the host needs to fill them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZNet
{
    public static ZNet instance;
    /// <summary>
    /// The world this server has open; null outside a world.
    /// </summary>
    public static World World;

    public bool m_isServer = true;
    /// <summary>
    /// The game's clock, set by the host.
    /// </summary>
    public DateTime m_time;

    public bool IsServer() => m_isServer;
    public DateTime GetTime() => m_time;
}

public sealed class World
{
    public string m_name;
    public long m_uid;
}

/// <summary>
/// Every object of the world by its id, in the private field that the plugin reads by reflection.
/// </summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDO Create(int prefab, Vector3 position)
    {
        ZDO zdo = new ZDO(prefab, position);
        m_objectsByID.Add(new ZDOID((uint)m_objectsByID.Count + 1), zdo);
        return zdo;
    }
}

public struct ZDOID
{
    public readonly uint m_id;

    public ZDOID(uint id)
    {
        m_id = id;
    }
}

/// <summary>
/// One object: its prefab, where it stands, and its values by name hash.
/// </summary>
public sealed class ZDO
{
    private readonly int prefab;
    private readonly Vector3 position;
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

    public ZDO(int prefab, Vector3 position)
    {
        this.prefab = prefab;
        this.position = position;
    }

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public long GetLong(int hash, long defaultValue) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, float value) => floats[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
}

public sealed class Fireplace : MonoBehaviour
{
    public float m_maxFuel;
    public bool m_infiniteFuel;
}

public sealed class Piece : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
}

/// <summary>
/// Turns a "$token" into the text the host gave for it; other text stays as it is.
/// </summary>
public sealed class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string Localize(string text)
    {
        return text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out string word) ? word : text;
    }
}

public struct LocationInstance
{
    public string m_name;
    public Vector3 m_position;
}

public sealed class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel;
    public readonly List<LocationInstance> m_locations = new List<LocationInstance>();

    /// <summary>
    /// The placed location of that name nearest to point; false when there is none.
    /// </summary>
    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        bool found = false;
        foreach (LocationInstance l in m_locations)
        {
            if (l.m_name == name && (!found || (l.m_position - point).sqrMagnitude < (closest.m_position - point).sqrMagnitude))
            {
                closest = l;
                found = true;
            }
        }
        return found;
    }
}

/// <summary>
/// The terrain's height at a world position, from the function the host gives it.
/// </summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    public Func<float, float, float> m_height;

    public float GetHeight(float x, float z) => m_height(x, z);
}

public sealed class Minimap
{
    public static Minimap instance;
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same on every run and machine (FNV-1a over the UTF-16 code units),
    /// unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string s)
    {
        uint hash = 2166136261;
        foreach (char c in s)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}
