/*
 * Keeps each layer's options page: a reader that gives the page's text and a writer that saves an
 * edited text. Any mod may register a page, while the editor host may be another mod's copy of
 * BraleRex, so the pair lives in the AppDomain's data as framework delegates, the way Announce
 * shares the layers, and the host's EditorServer finds it there by layer.
 */
using System;

namespace BraleRex
{
    internal static class Options
    {
        /// <summary>
        /// Prefix of the AppDomain data key; the layer's current name completes it.
        /// </summary>
        private const string KeyPrefix = "BraleRex.Options.";

        /// <summary>
        /// read runs on the editor server's thread and gives the page, or null while there is none
        /// yet; write runs on the main thread, from EditorServer.Tick, and returns null once saved
        /// or a message to show.
        /// </summary>
        internal static void Register(string layer, Func<string> read, Func<string, string> write)
        {
            AppDomain.CurrentDomain.SetData(KeyPrefix + AreaMap.LayerId(layer), new object[] { read, write });
        }

        /// <summary>
        /// The layer's page, or null when no mod registered one or it is not ready.
        /// </summary>
        internal static string Read(string layer)
        {
            object[] pair = Find(layer);
            return pair == null ? null : ((Func<string>)pair[0])();
        }

        internal static string Write(string layer, string text)
        {
            object[] pair = Find(layer);
            return pair == null ? "The layer " + layer + " has no options." : ((Func<string, string>)pair[1])(text);
        }

        private static object[] Find(string layer)
        {
            return AppDomain.CurrentDomain.GetData(KeyPrefix + AreaMap.LayerId(layer)) as object[];
        }
    }
}
