/*
 * Declares the IMAPI2 recording and IMAPI2FS image-building COM types as IDispatch interfaces,
 * with enums whose values cross COM as plain integers. A recorder is chosen by a unique id that
 * IDiscMaster2 lists, then bound with InitializeDiscRecorder. A format object (data, erase or
 * track-at-once) is given that recorder and then writes an IStream or erases the disc. For data
 * discs, files go under an IFileSystemImage's Root, and its result image's ImageStream feeds
 * IDiscFormat2Data.Write, with progress reported through the event dispinterfaces.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TortaRen.Engine.Imapi
{
    // IMAPI2 (imapi2.h) and IMAPI2FS (imapi2fs.h), only the members the program
    // calls. The interfaces are dual, so they are bound late, by their DISPIDs.

    // IMAPI_MEDIA_PHYSICAL_TYPE
    public enum MediaType
    {
        /// <summary>
        /// Values must stay equal to the IMAPI header's, because COM returns the raw integer; a
        /// type not named here still arrives, as a bare number.
        /// </summary>
        CdRom = 1, CdR = 2, CdRw = 3, DvdRom = 4, DvdRam = 5, DvdPlusR = 6, DvdPlusRw = 7, DvdPlusRDL = 8,
        DvdDashR = 9, DvdDashRw = 10, DvdDashRDL = 11, Disk = 12, DvdPlusRwDL = 13,
        HdDvdRom = 14, HdDvdR = 15, HdDvdRam = 16, BdRom = 17, BdR = 18, BdRe = 19
    }

    // IMAPI_FORMAT2_DATA_MEDIA_STATE
    [Flags]
    public enum MediaState
    {
        /// <summary>
        /// Bits combine, so a status can hold several at once: test with masks such as (status
        /// &amp; MediaState.Appendable) != 0, not with equality.
        /// </summary>
        Overwrite = 0x1, Blank = 0x2, Appendable = 0x4,
        Damaged = 0x400, WriteProtected = 0x2000, Finalized = 0x4000
    }

    // FsiFileSystems
    [Flags]
    public enum FsiFileSystems { ISO9660 = 1, Joliet = 2, UDF = 4 }

    // IMAPI_FORMAT2_DATA_WRITE_ACTION
    public enum WriteAction
    {
        ValidatingMedia = 0, FormattingMedia = 1, InitializingHardware = 2, CalibratingPower = 3,
        WritingData = 4, Finalization = 5, Completed = 6, Verifying = 7
    }

    // IMAPI_FORMAT2_TAO_WRITE_ACTION
    public enum TaoAction { Preparing = 1, Writing = 2, Finishing = 3 }

    [ComImport, Guid("27354130-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscMaster2
    {
        /// <summary>
        /// DispId 0 makes this the default member; indexes 0 to Count - 1 give each recorder's
        /// unique id, which is the string InitializeDiscRecorder takes.
        /// </summary>
        [DispId(0)] string this[int index] { get; }
        [DispId(1)] int Count { get; }
        [DispId(2)] bool IsSupportedEnvironment { get; }
    }

    [ComImport, Guid("27354133-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscRecorder2
    {
        /// <summary>
        /// Calls are dispatched through IDispatch by these ids, so the ids must match the
        /// interface; member order and names don't matter.
        /// </summary>
        [DispId(0x100)] void EjectMedia();
        /// <summary>
        /// Access is held until ReleaseExclusiveAccess; when another client holds it,
        /// ExclusiveAccessOwner names that client.
        /// </summary>
        [DispId(0x102)] void AcquireExclusiveAccess(bool force, string clientName);
        [DispId(0x103)] void ReleaseExclusiveAccess();
        [DispId(0x104)] void DisableMcn();
        [DispId(0x105)] void EnableMcn();
        /// <summary>
        /// Called first on a new recorder object, because its other members need it bound to a
        /// drive.
        /// </summary>
        [DispId(0x106)] void InitializeDiscRecorder(string recorderUniqueId);
        [DispId(0)] string ActiveDiscRecorder { get; }
        [DispId(0x201)] string VendorId { get; }
        [DispId(0x202)] string ProductId { get; }
        /// <summary>
        /// A SAFEARRAY of VARIANTs arrives as object[], and each element is a volume path string.
        /// </summary>
        [DispId(0x205)] object[] VolumePathNames { get; }
        [DispId(0x20D)] string ExclusiveAccessOwner { get; }
    }

    [ComImport, Guid("27354153-9F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscFormat2Data
    {
        [DispId(0x800)] bool IsRecorderSupported(IDiscRecorder2 recorder);
        [DispId(0x801)] bool IsCurrentMediaSupported(IDiscRecorder2 recorder);
        [DispId(0x700)] bool MediaPhysicallyBlank { get; }
        [DispId(0x701)] bool MediaHeuristicallyBlank { get; }
        /// <summary>
        /// Write-only; it is set before the media queries or Write, which work on this recorder.
        /// </summary>
        [DispId(0x100)] IDiscRecorder2 Recorder { set; }
        [DispId(0x106)] MediaState CurrentMediaStatus { get; }
        [DispId(0x108)] int TotalSectorsOnMedia { get; }
        /// <summary>
        /// Data sectors are 2048 bytes, so free bytes are FreeSectorsOnMedia * 2048L; for example,
        /// 100000 sectors is 204800000 bytes.
        /// </summary>
        [DispId(0x109)] int FreeSectorsOnMedia { get; }
        [DispId(0x10D)] bool ForceMediaToBeClosed { set; }
        [DispId(0x10F)] MediaType CurrentPhysicalMediaType { get; }
        [DispId(0x110)] string ClientName { set; }
        /// <summary>
        /// Each element is a speed in sectors per second, the same unit SetWriteSpeed takes.
        /// </summary>
        [DispId(0x115)] object[] SupportedWriteSpeeds { get; }
        [DispId(0x117)] bool ForceOverwrite { set; }
        /// <summary>
        /// Runs until the write ends or CancelWrite stops it, reading the data through IStream, for
        /// example from a SectorStream that delivers whole sectors.
        /// </summary>
        [DispId(0x200)] void Write(IStream data);
        [DispId(0x201)] void CancelWrite();
        [DispId(0x202)] void SetWriteSpeed(int requestedSectorsPerSecond, bool rotationTypeIsPureCAV);
    }

    [ComImport, Guid("27354156-8F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscFormat2Erase
    {
        [DispId(0x800)] bool IsRecorderSupported(IDiscRecorder2 recorder);
        [DispId(0x801)] bool IsCurrentMediaSupported(IDiscRecorder2 recorder);
        [DispId(0x700)] bool MediaPhysicallyBlank { get; }
        [DispId(0x100)] IDiscRecorder2 Recorder { set; }
        /// <summary>
        /// True erases the whole disc and false does a quick erase; it is set before EraseMedia.
        /// </summary>
        [DispId(0x101)] bool FullErase { set; }
        [DispId(0x102)] MediaType CurrentPhysicalMediaType { get; }
        [DispId(0x103)] string ClientName { set; }
        [DispId(0x201)] void EraseMedia();
    }

    [ComImport, Guid("27354154-8F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscFormat2TrackAtOnce
    {
        [DispId(0x800)] bool IsRecorderSupported(IDiscRecorder2 recorder);
        [DispId(0x801)] bool IsCurrentMediaSupported(IDiscRecorder2 recorder);
        [DispId(0x700)] bool MediaPhysicallyBlank { get; }
        [DispId(0x701)] bool MediaHeuristicallyBlank { get; }
        /// <summary>
        /// PrepareMedia comes before the first AddAudioTrack and ReleaseMedia after the last; each
        /// track is raw audio in 2352-byte sectors.
        /// </summary>
        [DispId(0x200)] void PrepareMedia();
        [DispId(0x201)] void AddAudioTrack(IStream data);
        [DispId(0x202)] void CancelAddTrack();
        [DispId(0x203)] void ReleaseMedia();
        [DispId(0x204)] void SetWriteSpeed(int requestedSectorsPerSecond, bool rotationTypeIsPureCAV);
        [DispId(0x100)] IDiscRecorder2 Recorder { set; }
        [DispId(0x105)] int FreeSectorsOnMedia { get; }
        [DispId(0x107)] bool DoNotFinalizeMedia { set; }
        [DispId(0x10E)] string ClientName { set; }
    }

    // IDiscFormat2DataEventArgs, with the IWriteEngine2EventArgs members it inherits
    [ComImport, Guid("2735413D-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscFormat2DataEventArgs
    {
        /// <summary>
        /// Read from the progress object that DDiscFormat2DataEvents.Update passes: (LastWrittenLba
        /// - StartLba) out of SectorCount, e.g. (1500 - 1000) of 2000, is 25 %.
        /// </summary>
        [DispId(0x100)] int StartLba { get; }
        [DispId(0x101)] int SectorCount { get; }
        [DispId(0x102)] int LastReadLba { get; }
        [DispId(0x103)] int LastWrittenLba { get; }
        [DispId(0x300)] int ElapsedTime { get; }
        [DispId(0x301)] int RemainingTime { get; }
        [DispId(0x302)] int TotalTime { get; }
        [DispId(0x303)] WriteAction CurrentAction { get; }
    }

    [ComImport, Guid("27354140-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDiscFormat2TrackAtOnceEventArgs
    {
        /// <summary>
        /// These ids differ from IDiscFormat2DataEventArgs', so a track-at-once progress object is
        /// read only through this interface.
        /// </summary>
        [DispId(0x100)] int StartLba { get; }
        [DispId(0x103)] int LastWrittenLba { get; }
        [DispId(0x301)] TaoAction CurrentAction { get; }
        [DispId(0x303)] int RemainingTime { get; }
    }

    [ComImport, Guid("2C941FE1-975B-59BE-A960-9A2A262853A5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFileSystemImage
    {
        [DispId(0)] IFsiDirectoryItem Root { get; }
        [DispId(4)] string VolumeName { set; }
        [DispId(7)] int FileCount { get; }
        [DispId(8)] int DirectoryCount { get; }
        [DispId(13)] FsiFileSystems FileSystemsToCreate { set; }
        [DispId(15)] IFileSystemImageResult CreateResultImage();
        /// <summary>
        /// Sets the image's file systems and limits to suit the media in the recorder;
        /// ChooseImageDefaultsForMediaType does the same from a MediaType alone.
        /// </summary>
        [DispId(32)] void ChooseImageDefaults(IDiscRecorder2 discRecorder);
        [DispId(33)] void ChooseImageDefaultsForMediaType(MediaType value);
    }

    [ComImport, Guid("2C941FDC-975B-59BE-A960-9A2A262853A5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFsiDirectoryItem
    {
        [DispId(31)] void AddFile(string path, IStream fileData);
        /// <summary>
        /// True puts the folder itself under this item; false adds only its contents.
        /// </summary>
        [DispId(32)] void AddTree(string sourceDirectory, bool includeBaseDirectory);
    }

    [ComImport, Guid("2C941FD8-975B-59BE-A960-9A2A262853A5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IFileSystemImageResult
    {
        [DispId(1)] IStream ImageStream { get; }
        /// <summary>
        /// The image size in bytes is TotalBlocks * BlockSize; for example, 1000 blocks of 2048
        /// bytes is 2048000 bytes.
        /// </summary>
        [DispId(3)] int TotalBlocks { get; }
        [DispId(4)] int BlockSize { get; }
    }

    // ---- event dispinterfaces: each declares the Update its sink in Imapi.cs implements

    [ComImport, Guid("2C941FDF-975B-59BE-A960-9A2A262853A5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DFileSystemImageEvents
    {
        /// <summary>
        /// copiedSectors of totalSectors gives the share done; for example, 500 of 2000 is 25 %.
        /// </summary>
        [DispId(0x100)] void Update(object sender, string currentFile, int copiedSectors, int totalSectors);
    }

    [ComImport, Guid("2735413C-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DDiscFormat2DataEvents
    {
        [DispId(0x200)] void Update(object sender, object progress);
    }

    [ComImport, Guid("2735413A-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DDiscFormat2EraseEvents
    {
        [DispId(0x200)] void Update(object sender, int elapsedSeconds, int estimatedTotalSeconds);
    }

    [ComImport, Guid("2735413F-7F64-5B0F-8F00-5D77AFBE261E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DDiscFormat2TrackAtOnceEvents
    {
        [DispId(0x200)] void Update(object sender, object progress);
    }
}
