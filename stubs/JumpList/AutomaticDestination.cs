// Plain stand-in for the JumpList package (not served here): reading the jump-list file format would
// outgrow all its callers, so a loaded file holds no entries. These machines have no jump lists.
using System;
using System.Collections.Generic;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public string Path { get; set; }
        public DateTime LastModified { get; set; }
    }

    public class AutomaticDestination
    {
        public string AppIdDescription { get; set; }
        public List<DestListEntry> DestListEntries { get; } = new();

        public static AutomaticDestination LoadFile(string path) => new();
    }
}
