/*
 * Plain field-only data types with no logic: a release listing files, each with optional chunk
 * list, plus a launcher entry; an envelope holding key id, payload and signature strings; recorded
 * local install state; a journal of per-path entries; and progress figures.
 */
using System;
using System.Collections.Generic;

namespace Dalviren
{
    public sealed class Chunk { public string hash; public long size; }

    public sealed class ReleaseFile
    {
        public string path;
        public long size;
        public string sha256; // hash of the complete file
        public List<Chunk> chunks;
        public bool seed;
        public string version;
    }

    public sealed class Release
    {
        public int schema;
        public long sequence;
        public string version;
        public string publishedUtc;
        public long totalBytes;
        public List<ReleaseFile> files;
        public ReleaseFile launcher;
        public List<string> notes;
    }

    public sealed class Envelope { public string keyId, payload, signature; }

    public sealed class FileStamp { public long size, ticks; public string hash; }

    public sealed class LocalState
    {
        public long sequence;
        public string version;
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so two paths differing only in letter case share
        /// one entry, and adding both throws a duplicate-key error.
        /// </summary>
        public Dictionary<string, FileStamp> files =
            new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class JournalEntry { public string path; public bool old, started; }

    public sealed class Journal
    {
        public string envelope, previous;
        public bool committed;
        /// <summary>
        /// Initialized here, so a newly constructed journal starts with an empty list rather than
        /// null.
        /// </summary>
        public List<JournalEntry> entries = new List<JournalEntry>();
    }

    public sealed class UpdateProgress
    {
        public string title, detail;
        public double fraction;
        public long done, total;
    }
}
