using System;
using System.Collections.Generic;

namespace TortaRen.Engine
{
    // A file or folder inside an image, as IsoReader finds it.
    internal class IsoEntry
    {
        public string Name;
        public bool IsDir;
        public long Size;
        public DateTime Modified;
        public List<IsoExtent> Extents = new List<IsoExtent>();
        // reads a folder's entries (set on folders)
        public Func<IsoEntry, List<IsoEntry>> Loader;

        List<IsoEntry> children;

        // read through Loader the first time they're asked for
        public IEnumerable<IsoEntry> Children
        {
            get
            {
                if (children == null) children = Loader != null ? Loader(this) : new List<IsoEntry>();
                return children;
            }
        }
    }

    // A run of an entry's data in the image file; a sparse one is all zeros.
    internal class IsoExtent
    {
        public long Offset;
        public long Length;
        public bool Sparse;
    }
}
