/*
 * Holds one named area on a layer as a set of long cell keys.
 */
using System.Collections.Generic;

namespace BraleRex
{
    internal sealed class Area
    {
        internal string Layer;
        internal string Name;
        internal readonly HashSet<long> Cells = new HashSet<long>();
    }
}
