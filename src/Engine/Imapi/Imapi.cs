/*
 * Supplies the IMAPI2 COM entry points the engine uses. Clsid.Create makes an object from a class
 * id, either through COM on Windows or through a matching class in this assembly elsewhere. The
 * sink classes receive IMAPI progress callbacks and forward each one to an optional delegate, and
 * EventLink attaches a sink to a source's connection point and detaches it on Dispose. A caller
 * creates a sink, sets OnUpdate, and keeps the EventLink alive for the whole operation.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TortaRen.Engine.Imapi
{
    internal static class Clsid
    {
        public static T Create<T>(Guid clsid)
        {
            // where there is no COM, the program's own class with that CLSID stands in (stubs/)
            Type own = Environment.OSVersion.Platform == PlatformID.Win32NT ? null : Array.Find(typeof(Clsid).Assembly.GetTypes(), t => t.IsClass && t.GUID == clsid);
            // A local class is picked by comparing its GUID attribute with the requested class id,
            // and the first match wins.
            if (own != null) return (T)Activator.CreateInstance(own);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("IMAPI2 needs Windows.");
            // The throwOnError argument makes an unregistered class id fail here rather than
            // return null.
            return (T)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
        }

        public static readonly Guid DiscMaster2      = new Guid("2735412E-7F64-5B0F-8F00-5D77AFBE261E");
        public static readonly Guid DiscRecorder2    = new Guid("2735412D-7F64-5B0F-8F00-5D77AFBE261E");
        public static readonly Guid DiscFormat2Data  = new Guid("2735412A-7F64-5B0F-8F00-5D77AFBE261E");
        public static readonly Guid FileSystemImage  = new Guid("2C941FC5-975B-59BE-A960-9A2A262853A5");
        public static readonly Guid DiscFormat2Erase = new Guid("2735412B-7F64-5B0F-8F00-5D77AFBE261E");
        public static readonly Guid DiscFormat2TrackAtOnce = new Guid("27354129-7F64-5B0F-8F00-5D77AFBE261E");
    }

    // ---- event sinks: plain COM classes, wired up through the connection point container

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class ImageSink : DFileSystemImageEvents
    {
        public Action<string, int, int> OnUpdate;
        public void Update(object sender, string currentFile, int copiedSectors, int totalSectors)
        {
            // The delegate is copied to a local first, so clearing OnUpdate on another thread
            // can't cause a null call between the check and the invoke.
            var a = OnUpdate; if (a != null) a(currentFile, copiedSectors, totalSectors);
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class DataWriteSink : DDiscFormat2DataEvents
    {
        public Action<object> OnUpdate;
        public void Update(object sender, object progress)
        {
            var a = OnUpdate; if (a != null) a(progress);
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class EraseSink : DDiscFormat2EraseEvents
    {
        public Action<int, int> OnUpdate;
        public void Update(object sender, int elapsed, int total)
        {
            var a = OnUpdate; if (a != null) a(elapsed, total);
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class TaoSink : DDiscFormat2TrackAtOnceEvents
    {
        public Action<object> OnUpdate;
        public void Update(object sender, object progress)
        {
            var a = OnUpdate; if (a != null) a(progress);
        }
    }

    /// <summary>
    /// Ties one sink to one connection point. Advise hands back a cookie that Unadvise needs, so
    /// the link must be disposed to stop callbacks.
    /// </summary>
    internal sealed class EventLink : IDisposable
    {
        IConnectionPoint cp;
        int cookie;
        public EventLink(object source, Guid eventsIid, object sink)
        {
            // The cast throws if the source isn't a connection point container.
            // FindConnectionPoint looks up the events interface by its IID.
            var ccp = (IConnectionPointContainer)source;
            ccp.FindConnectionPoint(ref eventsIid, out cp);
            cp.Advise(sink, out cookie);
        }
        public void Dispose()
        {
            // Clearing cp after the first call makes repeated Dispose calls do nothing. Unadvise
            // errors are ignored, so disposal never throws.
            if (cp == null) return;
            try { cp.Unadvise(cookie); } catch { }
            cp = null;
        }
    }
}
