namespace TortaRen.UI
{
    /// <summary>One song: a file on disk. Seconds is -1 until its length is known.</summary>
    class AudioItem
    {
        public string Path;
        public string Title;
        public int Seconds = -1;
        public bool Bad;
    }
}
