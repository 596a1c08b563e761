/*
 * Renders the world's terrain into a PNG map for the area editor: one pixel per cell over AreaMap's
 * whole cell range, north up, coloured by height against the water level. It samples the world
 * generator on a background thread, so a large world does not stall the game, and encodes the
 * image itself with System.IO.Compression, since the engine's encoder may only run on the main
 * thread. The file is written under a temporary name and renamed, so Cached never sees half of it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace BraleRex
{
    internal sealed class WorldMapRenderer
    {
        private static readonly uint[] CrcTable = MakeCrcTable();

        private volatile bool finished;

        /// <summary>
        /// True once the render ended, whether the image was written or not.
        /// </summary>
        internal bool Finished => finished;

        internal static string ImagePath(string cacheBase)
        {
            return cacheBase + ".png";
        }

        internal static bool Cached(string cacheBase)
        {
            return File.Exists(ImagePath(cacheBase));
        }

        /// <summary>
        /// Returns at once; the image appears at ImagePath(cacheBase) when the render is done.
        /// </summary>
        internal static WorldMapRenderer Start(string cacheBase, ManualLogSource log)
        {
            WorldMapRenderer renderer = new WorldMapRenderer();
            new Thread(() => renderer.Render(cacheBase, log)) { IsBackground = true, Name = "BraleRex world map" }.Start();
            return renderer;
        }

        private void Render(string cacheBase, ManualLogSource log)
        {
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                string path = ImagePath(cacheBase);
                string temp = path + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream file = File.Create(temp))
                {
                    WritePng(file, WorldGenerator.instance, ZoneSystem.instance.m_waterLevel);
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
                log.LogInfo("World map rendered in " + watch.ElapsedMilliseconds + " ms: " + path);
            }
            catch (Exception e)
            {
                log.LogWarning("World map not rendered: " + e.Message);
            }
            finally
            {
                finished = true;
            }
        }

        /// <summary>
        /// Row 0 is the northmost cell row (z = MaxCell) and column 0 the westmost (x = -MaxCell);
        /// each cell is sampled at its centre. The pixels go into one zlib stream (header, deflate,
        /// Adler-32) in one IDAT chunk, each row behind filter byte 0.
        /// </summary>
        private static void WritePng(Stream file, WorldGenerator generator, float sea)
        {
            int size = 2 * AreaMap.MaxCell + 1;
            byte[] header = new byte[13];
            Put(header, 0, (uint)size);
            Put(header, 4, (uint)size);
            header[8] = 8; // bits per channel
            header[9] = 2; // RGB
            MemoryStream data = new MemoryStream();
            data.WriteByte(0x78);
            data.WriteByte(0x01);
            uint a = 1, b = 0;
            byte[] row = new byte[1 + size * 3];
            using (DeflateStream deflate = new DeflateStream(data, CompressionLevel.Fastest, true))
            {
                for (int py = 0; py < size; py++)
                {
                    float z = (AreaMap.MaxCell - py + 0.5f) * AreaMap.CellSize;
                    for (int px = 0; px < size; px++)
                    {
                        float x = (px - AreaMap.MaxCell + 0.5f) * AreaMap.CellSize;
                        Colour(generator.GetHeight(x, z), sea, row, 1 + px * 3);
                    }
                    foreach (byte v in row)
                    {
                        a = (a + v) % 65521;
                        b = (b + a) % 65521;
                    }
                    deflate.Write(row, 0, row.Length);
                }
            }
            byte[] adler = new byte[4];
            Put(adler, 0, (b << 16) | a);
            data.Write(adler, 0, 4);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(file, "IHDR", header, header.Length);
            Chunk(file, "IDAT", data.GetBuffer(), (int)data.Length);
            Chunk(file, "IEND", new byte[0], 0);
        }

        /// <summary>
        /// Sea darkens with depth, the shore is sand up to 2 m above the water, and land turns from
        /// green to grey rock as it climbs.
        /// </summary>
        private static void Colour(float height, float sea, byte[] row, int i)
        {
            float t;
            if (height <= sea)
            {
                t = Math.Min(1f, (sea - height) / 50f);
                row[i] = (byte)(50 - 30 * t);
                row[i + 1] = (byte)(100 - 50 * t);
                row[i + 2] = (byte)(170 - 60 * t);
            }
            else if (height <= sea + 2f)
            {
                row[i] = 210;
                row[i + 1] = 195;
                row[i + 2] = 140;
            }
            else
            {
                t = Math.Min(1f, (height - sea) / 150f);
                row[i] = (byte)(70 + 100 * t);
                row[i + 1] = (byte)(130 + 40 * t);
                row[i + 2] = (byte)(60 + 110 * t);
            }
        }

        private static void Chunk(Stream file, string type, byte[] data, int length)
        {
            byte[] head = new byte[8];
            Put(head, 0, (uint)length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            // The CRC covers the type and the data, not the length.
            uint crc = Crc(Crc(0xFFFFFFFF, head, 4, 8), data, 0, length);
            file.Write(head, 0, 8);
            file.Write(data, 0, length);
            byte[] end = new byte[4];
            Put(end, 0, ~crc);
            file.Write(end, 0, 4);
        }

        private static uint Crc(uint crc, byte[] bytes, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                crc = CrcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static void Put(byte[] bytes, int at, uint value)
        {
            // PNG numbers are big-endian.
            bytes[at] = (byte)(value >> 24);
            bytes[at + 1] = (byte)(value >> 16);
            bytes[at + 2] = (byte)(value >> 8);
            bytes[at + 3] = (byte)value;
        }

        private static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
