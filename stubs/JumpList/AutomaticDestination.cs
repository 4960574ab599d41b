// Stand-in for the jump-list library's automatic destinations reader (not served by NuGet): reads an
// *.automaticDestinations-ms compound file with OpenMcdf and its DestList stream, giving each entry's
// path and last-used time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public DestListEntry(string path, DateTimeOffset lastUsed)
        {
            Path = path;
            LastUsed = lastUsed;
        }

        public string Path { get; }
        public DateTimeOffset LastUsed { get; }
    }

    public class AutomaticDestination
    {
        private const int HeaderSize = 32;

        public AutomaticDestination(string path)
        {
            using var root = RootStorage.OpenRead(path);
            using var stream = root.OpenStream("DestList");
            var reader = new BinaryReader(stream, Encoding.Unicode);
            int version = reader.ReadInt32();
            int count = reader.ReadInt32();
            stream.Position = HeaderSize;
            var entries = new List<DestListEntry>();
            for (int i = 0; i < count; i++)
            {
                // checksum (8), volume and object ids (64), NetBIOS name (16), entry number and a reserved field (8)
                reader.ReadBytes(96);
                var lastUsed = DateTimeOffset.FromFileTime(reader.ReadInt64());
                reader.ReadInt32(); // pin status
                if (version >= 3)
                    reader.ReadBytes(16); // reserved, access count, reserved
                int length = reader.ReadUInt16();
                var entryPath = Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
                if (version >= 3)
                    reader.ReadInt32(); // reserved
                entries.Add(new DestListEntry(entryPath, lastUsed));
            }
            DestListEntries = entries;
        }

        public IReadOnlyList<DestListEntry> DestListEntries { get; }
    }
}
