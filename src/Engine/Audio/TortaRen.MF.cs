/*
 * Wraps Media Foundation for the audio code. It provides one-time startup, typed get and set of
 * media-type attributes, reading a presentation attribute, seeking a source reader and releasing
 * COM objects, plus the COM interface declarations these calls go through. Interop binds each
 * declared method to the native vtable by its position, so the order of members in an interface
 * decides which native method runs; the names do not. Start has to run before other Media
 * Foundation calls. Failed HRESULTs then arrive as COMException, which in this file only Get
 * catches.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TortaRen.Engine.Audio
{
    // Media Foundation: the helpers the audio code calls and the interop interfaces of
    // mfobjects.h / mfreadwrite.h. The DLL entry points live in MF.Win32.cs. Every HRESULT
    // failure surfaces as a COMException.

    internal static partial class MF
    {
        /// <summary>
        /// Native stream indexes are DWORDs. These negative ints carry the bit patterns of the
        /// special stream values, and the IMFSourceReader stream parameters below accept them
        /// alongside real zero-based stream numbers.
        /// </summary>
        public const int MF_SOURCE_READER_MEDIASOURCE = -1;           // 0xFFFFFFFF
        public const int MF_SOURCE_READER_ALL_STREAMS = -2;           // 0xFFFFFFFE
        public const int MF_SOURCE_READER_FIRST_AUDIO_STREAM = -3;    // 0xFFFFFFFD
        /// <summary>
        /// A bit in the streamFlags that ReadSample returns. Test it with a bitwise AND, since
        /// other flag bits can be set in the same value.
        /// </summary>
        public const int MF_SOURCE_READERF_ENDOFSTREAM = 2;

        private const int MF_VERSION = 0x00020070;                   // MF_SDK_VERSION << 16 | MF_API_VERSION
        private const int MFSTARTUP_FULL = 0;

        /// <summary>
        /// Set only after MFStartup returns, so a startup that throws leaves it false and the next
        /// Start tries again.
        /// </summary>
        private static bool started;

        /// <summary>Starts Media Foundation once for the process (it is never shut down).</summary>
        public static void Start()
        {
            // Calls after a successful start return here without touching Media Foundation.
            if (started) return;
            MFStartup(MF_VERSION, MFSTARTUP_FULL);
            started = true;
        }

        /// <summary>
        /// Both Set overloads call IMFMediaType's own redeclared slots, so they depend on that
        /// interface's member order. The int overload stores a UINT32, passing the int's bits
        /// unchanged.
        /// </summary>
        public static void Set(IMFMediaType type, Guid key, Guid value) { type.SetGUID(key, value); }
        public static void Set(IMFMediaType type, Guid key, int value) { type.SetUINT32(key, value); }

        /// <summary>A UINT32 attribute, or <paramref name="fallback"/> when the type lacks it.</summary>
        public static int Get(IMFMediaType type, Guid key, int fallback)
        {
            // Any failed HRESULT from GetUINT32, not only a missing key, arrives as COMException
            // and yields the fallback. For example, Get(type, key, 2) returns 2 when the type has
            // no such attribute.
            try { int v; type.GetUINT32(key, out v); return v; }
            catch (COMException) { return fallback; }
        }

        /// <summary>A 64-bit attribute of the presentation (such as MF_PD_DURATION, in 100 ns).</summary>
        public static long GetLongAttribute(IMFSourceReader reader, Guid key)
        {
            // The reader fills the PROPVARIANT. Only its 64-bit union member is read, whatever the
            // type tag says, so the key must name a 64-bit attribute.
            PropVariant v;
            reader.GetPresentationAttribute(MF_SOURCE_READER_MEDIASOURCE, key, out v);
            // For MF_PD_DURATION, a 10-second file gives 100,000,000.
            return v.Value;
        }

        /// <summary>Seeks the reader; the position is in 100 ns units.</summary>
        public static void SetPosition(IMFSourceReader reader, long hundredNs)
        {
            // The position is tagged as a 64-bit integer so the reader accepts it as a time; 2.5 s
            // is passed as 25,000,000.
            var pos = new PropVariant { Type = 20 /*VT_I8*/, Value = hundredNs };
            reader.SetCurrentPosition(Guid.Empty /*GUID_NULL: 100 ns*/, ref pos);
        }

        /// <summary>Lets go of a COM object now; null is fine, and managed objects are disposed.</summary>
        public static void Release(object o)
        {
            // Null is ignored, so cleanup code can pass variables that were never assigned.
            if (o == null) return;
            // ReleaseComObject drops this runtime wrapper's reference at once instead of at
            // garbage collection. Calls through the same wrapper afterwards throw, so it must not
            // be used again.
            if (Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            else (o as IDisposable)?.Dispose();
        }
    }

    /// <summary>PROPVARIANT: the type tag and the 64-bit member of the union (24 bytes on x64).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct PropVariant
    {
        /// <summary>
        /// The type tag sits at offset 0, and the union starts at offset 8, after three reserved
        /// 16-bit words.
        /// </summary>
        [FieldOffset(0)] public ushort Type;
        /// <summary>
        /// Holds the whole 8-byte union slot, so 64-bit integer values read back directly. The
        /// fixed size of 24 covers the native struct, so a callee writing a full PROPVARIANT stays
        /// inside it.
        /// </summary>
        [FieldOffset(8)] public long Value;
    }

    // ---- mfobjects.h

    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        /// <summary>
        /// Each Guid marked LPStruct is passed as a pointer to the GUID, matching the native
        /// by-reference GUID. Failed HRESULTs surface as COMException because PreserveSig is not
        /// set on these methods.
        /// </summary>
        void GetItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, ref PropVariant value);
        void GetItemType([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int type);
        /// <summary>
        /// A native BOOL is four bytes, so each out bool is marshaled as UnmanagedType.Bool to read
        /// the whole value.
        /// </summary>
        void CompareItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In] ref PropVariant value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        void Compare(IMFAttributes theirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        /// <summary>
        /// UINT32 values travel through a signed int; values above int.MaxValue read back negative
        /// with the same bits.
        /// </summary>
        void GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int value);
        void GetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out long value);
        void GetDouble([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out double value);
        void GetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out Guid value);
        void GetStringLength([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int length);
        /// <summary>
        /// The StringBuilder must already have room for size characters, including the terminating
        /// null. GetStringLength reports the length without that null.
        /// </summary>
        void GetString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int size, out int length);
        /// <summary>
        /// The marshaler copies the returned native string into a managed string and frees the
        /// native copy with CoTaskMemFree, so nothing is left to release.
        /// </summary>
        void GetAllocatedString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
        void GetBlobSize([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int size);
        /// <summary>
        /// SizeParamIndex 2 points at size, so the marshaler copies back that many bytes into
        /// buffer.
        /// </summary>
        void GetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int size, out int blobSize);
        /// <summary>
        /// The returned pointer is native memory owned by the caller, which frees it with
        /// CoTaskMemFree.
        /// </summary>
        void GetAllocatedBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out IntPtr buffer, out int size);
        /// <summary>
        /// Returns a raw interface pointer for riid with a reference already counted. The caller
        /// owns that reference and must release it, for example with Marshal.Release.
        /// </summary>
        void GetUnknown([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr value);
        void SetItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In] ref PropVariant value);
        void DeleteItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key);
        void DeleteAllItems();
        void SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, int value);
        void SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, long value);
        void SetDouble([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, double value);
        void SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
        void SetString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        void SetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int size);
        /// <summary>
        /// The object is passed as IUnknown; a managed object that is not a COM wrapper gets a
        /// COM-callable wrapper.
        /// </summary>
        void SetUnknown([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
        /// <summary>
        /// LockStore and UnlockStore must be paired; other threads are kept out of the store in
        /// between.
        /// </summary>
        void LockStore();
        void UnlockStore();
        void GetCount(out int count);
        /// <summary>
        /// index runs from 0 to the GetCount result minus one.
        /// </summary>
        void GetItemByIndex(int index, out Guid key, ref PropVariant value);
        void CopyAllItems(IMFAttributes dest);
    }

    // COM interop lays out only an interface's own methods, so the IMFAttributes slots are
    // declared again, in order, in each interface built on it.

    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType : IMFAttributes
    {
        /// <summary>
        /// These thirty slots must match IMFAttributes exactly in number and order. One missing or
        /// swapped line moves every later slot, so calls such as SetGUID or GetMajorType would
        /// reach a different native method.
        /// </summary>
        new void GetItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, ref PropVariant value);
        new void GetItemType([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int type);
        new void CompareItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In] ref PropVariant value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        new void Compare(IMFAttributes theirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        new void GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int value);
        new void GetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out long value);
        new void GetDouble([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out double value);
        new void GetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out Guid value);
        new void GetStringLength([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int length);
        new void GetString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int size, out int length);
        new void GetAllocatedString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
        new void GetBlobSize([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int size);
        new void GetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int size, out int blobSize);
        new void GetAllocatedBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out IntPtr buffer, out int size);
        new void GetUnknown([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr value);
        new void SetItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In] ref PropVariant value);
        new void DeleteItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key);
        new void DeleteAllItems();
        new void SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, int value);
        new void SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, long value);
        new void SetDouble([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, double value);
        new void SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
        new void SetString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        new void SetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int size);
        new void SetUnknown([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
        new void LockStore();
        new void UnlockStore();
        new void GetCount(out int count);
        new void GetItemByIndex(int index, out Guid key, ref PropVariant value);
        new void CopyAllItems(IMFAttributes dest);

        /// <summary>
        /// The media type's own methods follow IUnknown's three slots and the thirty attribute
        /// slots above.
        /// </summary>
        void GetMajorType(out Guid majorType);
        void IsCompressedFormat([MarshalAs(UnmanagedType.Bool)] out bool compressed);
        /// <summary>
        /// Types that differ give S_FALSE, which is a success code and does not throw, so compare
        /// using the flags bit mask rather than expecting an exception.
        /// </summary>
        void IsEqual(IMFMediaType type, out int flags);
        /// <summary>
        /// The returned pointer must go back through FreeRepresentation with the same
        /// representation GUID.
        /// </summary>
        void GetRepresentation(Guid representation, out IntPtr value);
        void FreeRepresentation(Guid representation, IntPtr value);
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample : IMFAttributes
    {
        /// <summary>
        /// Redeclared in the same order as in IMFMediaType, for the same reason; the sample's own
        /// methods begin at GetSampleFlags.
        /// </summary>
        new void GetItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, ref PropVariant value);
        new void GetItemType([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int type);
        new void CompareItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In] ref PropVariant value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        new void Compare(IMFAttributes theirs, int matchType, [MarshalAs(UnmanagedType.Bool)] out bool result);
        new void GetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int value);
        new void GetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out long value);
        new void GetDouble([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out double value);
        new void GetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out Guid value);
        new void GetStringLength([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int length);
        new void GetString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder value, int size, out int length);
        new void GetAllocatedString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.LPWStr)] out string value, out int length);
        new void GetBlobSize([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out int size);
        new void GetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int size, out int blobSize);
        new void GetAllocatedBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, out IntPtr buffer, out int size);
        new void GetUnknown([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr value);
        new void SetItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In] ref PropVariant value);
        new void DeleteItem([In, MarshalAs(UnmanagedType.LPStruct)] Guid key);
        new void DeleteAllItems();
        new void SetUINT32([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, int value);
        new void SetUINT64([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, long value);
        new void SetDouble([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, double value);
        new void SetGUID([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPStruct)] Guid value);
        new void SetString([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        new void SetBlob([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, int size);
        new void SetUnknown([In, MarshalAs(UnmanagedType.LPStruct)] Guid key, [MarshalAs(UnmanagedType.IUnknown)] object value);
        new void LockStore();
        new void UnlockStore();
        new void GetCount(out int count);
        new void GetItemByIndex(int index, out Guid key, ref PropVariant value);
        new void CopyAllItems(IMFAttributes dest);

        void GetSampleFlags(out int flags);
        void SetSampleFlags(int flags);
        /// <summary>
        /// Sample times and durations are in 100 ns units, the same as the reader's timestamps and
        /// MF.SetPosition.
        /// </summary>
        void GetSampleTime(out long time);
        void SetSampleTime(long time);
        void GetSampleDuration(out long duration);
        void SetSampleDuration(long duration);
        void GetBufferCount(out int count);
        /// <summary>
        /// Each returned buffer is a new runtime wrapper; pass it to MF.Release when done so the
        /// native reference is dropped promptly.
        /// </summary>
        void GetBufferByIndex(int index, out IMFMediaBuffer buffer);
        /// <summary>
        /// With several buffers, this copies them into one new buffer; with a single buffer, it
        /// returns that buffer.
        /// </summary>
        void ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        void AddBuffer(IMFMediaBuffer buffer);
        void RemoveBufferByIndex(int index);
        void RemoveAllBuffers();
        /// <summary>
        /// The sum of the current lengths of all buffers in the sample, in bytes.
        /// </summary>
        void GetTotalLength(out int length);
        void CopyToBuffer(IMFMediaBuffer buffer);
    }

    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        /// <summary>
        /// The pointer is valid only until Unlock, and every Lock needs its Unlock. Data may be
        /// written only up to maxLength.
        /// </summary>
        void Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        void Unlock();
        void GetCurrentLength(out int length);
        /// <summary>
        /// After writing through the locked pointer, set the length of the valid data here. A new
        /// memory buffer starts at length zero, so a sample built without this call carries no
        /// data.
        /// </summary>
        void SetCurrentLength(int length);
        void GetMaxLength(out int length);
    }

    [ComImport, Guid("5bc8a76b-869a-46a3-9b03-fa218a66aebe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFCollection
    {
        void GetElementCount(out int count);
        /// <summary>
        /// Elements come back as IUnknown wrappers. Casting one to an interface such as
        /// IMFMediaType makes the runtime query the object for it.
        /// </summary>
        void GetElement(int index, [MarshalAs(UnmanagedType.IUnknown)] out object element);
        void AddElement([MarshalAs(UnmanagedType.IUnknown)] object element);
        void RemoveElement(int index, [MarshalAs(UnmanagedType.IUnknown)] out object element);
        void InsertElementAt(int index, [MarshalAs(UnmanagedType.IUnknown)] object element);
        void RemoveAllElements();
    }

    // ---- mfreadwrite.h

    [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        /// <summary>
        /// Stream parameters take either a zero-based stream index or one of the negative
        /// MF_SOURCE_READER constants.
        /// </summary>
        void GetStreamSelection(int stream, [MarshalAs(UnmanagedType.Bool)] out bool selected);
        void SetStreamSelection(int stream, [MarshalAs(UnmanagedType.Bool)] bool selected);
        void GetNativeMediaType(int stream, int index, out IMFMediaType type);
        void GetCurrentMediaType(int stream, out IMFMediaType type);
        /// <summary>
        /// reserved is passed as IntPtr.Zero. Setting an uncompressed type on an audio stream makes
        /// the reader insert a decoder when one is needed.
        /// </summary>
        void SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType type);
        void SetCurrentPosition([In, MarshalAs(UnmanagedType.LPStruct)] Guid timeFormat, [In] ref PropVariant position);
        /// <summary>
        /// sample can come back null, for example when streamFlags contains
        /// MF_SOURCE_READERF_ENDOFSTREAM; timestamp is in 100 ns units.
        /// </summary>
        void ReadSample(int stream, int controlFlags, out int actualStream, out int streamFlags, out long timestamp, out IMFSample sample);
        void Flush(int stream);
        void GetServiceForStream(int stream, [In, MarshalAs(UnmanagedType.LPStruct)] Guid service, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr obj);
        /// <summary>
        /// Pass MF_SOURCE_READER_MEDIASOURCE as stream to get attributes of the whole presentation,
        /// as MF.GetLongAttribute does.
        /// </summary>
        void GetPresentationAttribute(int stream, [In, MarshalAs(UnmanagedType.LPStruct)] Guid attribute, out PropVariant value);
    }

    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSinkWriter
    {
        /// <summary>
        /// The calls must come in order: AddStream with the encoded target type, SetInputMediaType
        /// with the type the samples will arrive in, then BeginWriting, then WriteSample any number
        /// of times, and DoFinalize last.
        /// </summary>
        void AddStream(IMFMediaType targetType, out int stream);
        void SetInputMediaType(int stream, IMFMediaType inputType, IntPtr encodingParameters);
        void BeginWriting();
        void WriteSample(int stream, IMFSample sample);
        void SendStreamTick(int stream, long timestamp);
        void PlaceMarker(int stream, IntPtr context);
        void NotifyEndOfSegment(int stream);
        void Flush(int stream);
        /// <summary>
        /// A method named Finalize would clash with object's finalizer. Interop binds by slot
        /// position, so only this line's place in the list matters.
        /// </summary>
        void DoFinalize();                                            // IMFSinkWriter::Finalize
        void GetServiceForStream(int stream, [In, MarshalAs(UnmanagedType.LPStruct)] Guid service, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr obj);
        /// <summary>
        /// stats points to a native statistics structure that the caller allocates, with its size
        /// field filled in.
        /// </summary>
        void GetStatistics(int stream, IntPtr stats);
    }
}
