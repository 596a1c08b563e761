/*
 * The example host: does the mod loader's and the game's part for HearthAndHomePlugin and no more.
 * It points the config folder at a folder beside the program, loads the stand-in world, creates
 * the plugin, calls Awake once and Update every frame on a real clock, prints the fuel of every
 * fuel-burning object after each refuel, and calls OnDestroy after the given seconds or on Enter.
 * Usage: Example [seconds, default 70] [world file, default world.txt beside the program].
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using HearthAndHome;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            double seconds = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 70;
            string worldFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "world.txt");
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Console.WriteLine("Config folder: " + Paths.ConfigPath);
            using (StreamReader reader = File.OpenText(worldFile))
            {
                StandInWorld.Load(reader);
            }

            HearthAndHomePlugin plugin = new HearthAndHomePlugin();
            Send(plugin, "Awake");
            bool enter = false;
            // Without a console to read, ReadLine answers null at once, and only the clock ends the run.
            new Thread(() => enter = Console.ReadLine() != null) { IsBackground = true }.Start();
            Stopwatch clock = Stopwatch.StartNew();
            long lastRefuel = 0;
            while (!enter && clock.Elapsed.TotalSeconds < seconds)
            {
                Time.time = Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
                ZNet.instance.m_time = DateTime.UtcNow;
                Send(plugin, "Update");
                lastRefuel = PrintAfterRefuel(lastRefuel);
                Thread.Sleep(20);
            }
            Send(plugin, "OnDestroy");
        }

        /// <summary>
        /// Calls a plugin's Awake, Update or OnDestroy, private as they are, as the engine does.
        /// </summary>
        public static void Send(MonoBehaviour plugin, string message)
        {
            plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(plugin, null);
        }

        /// <summary>
        /// A refuel stamps every object it keeps lit with the game's time, so a newer stamp than
        /// the last one printed means a refuel has just run.
        /// </summary>
        private static long PrintAfterRefuel(long lastRefuel)
        {
            long newest = lastRefuel;
            foreach (var o in StandInWorld.Objects)
            {
                newest = Math.Max(newest, o.Value.GetLong(ZDOVars.s_lastTime, 0L));
            }
            if (newest == lastRefuel)
            {
                return lastRefuel;
            }
            Console.WriteLine("After the refuel at " + Time.time.ToString("0", CultureInfo.InvariantCulture) + " s:");
            foreach (var o in StandInWorld.Objects)
            {
                if (StandInWorld.Burning.Contains(o.Key))
                {
                    Vector3 p = o.Value.GetPosition();
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0,-22} ({1,6:0}, {2,6:0})  fuel {3:0.#}",
                        o.Key, p.x, p.z, o.Value.GetFloat(ZDOVars.s_fuel, 0f)));
                }
            }
            return newest;
        }
    }
}
