/*
 * The burner library FormTest calls, written over the main program's IMAPI2 interop
 * (TortaRen.Engine.Imapi). DiscMaster lists the recorders; TortaRener burns one ISO image on the
 * selected recorder and turns the drive's progress updates into stage events; BurnHelper answers
 * the two questions FormTest asks before a burn. IMAPI2 failures come out as BurnException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using TortaRen.Engine;
using TortaRen.Engine.Imapi;

namespace Imapi.v2.TortaRener
{
	public static class Enums
	{
		/// <summary>
		/// The stage of a data write; same values as IMAPI_FORMAT2_DATA_WRITE_ACTION.
		/// </summary>
		public enum IMAPI_DATA_WRITE_ACTION
		{
			IMAPI_FORMAT_VALIDATING_MEDIA = 0,
			IMAPI_FORMAT_FULL_FORMAT = 1,
			IMAPI_FORMAT_INITIALIZING_HARDWARE = 2,
			IMAPI_FORMAT_OPTIMIZING_LASER = 3,
			IMAPI_FORMAT_WRITING_DATA = 4,
			IMAPI_FORMAT_FINALIZATION = 5,
			IMAPI_FORMAT_COMPLETED = 6,
			IMAPI_FORMAT_VERIFYING = 7
		}
	}

	public class BurnException : Exception
	{
		public BurnException(string message) : base(message) { }
		public BurnException(string message, Exception inner) : base(message, inner) { }

		// The message shown for a failure of the IMAPI2 service or the drive
		internal static BurnException From(Exception ex)
		{
			var com = ex as COMException;
			return new BurnException(com != null ? Errors.Friendly(com) : ex.Message, ex);
		}
	}

	/// <summary>
	/// The disc master: the list of recorders on this machine.
	/// </summary>
	public sealed class DiscMaster : IDisposable
	{
		private static DiscMaster instance;
		private IDiscMaster2 master;

		private DiscMaster()
		{
			master = Clsid.Create<IDiscMaster2>(Clsid.DiscMaster2);
		}

		public static DiscMaster Instance
		{
			get { return instance ?? (instance = new DiscMaster()); }
		}

		/// <summary>
		/// One Recorder per drive, in the order IMAPI2 lists them; a drive that can't be opened is
		/// left out.
		/// </summary>
		public List<Recorder> GetRecorders()
		{
			var list = new List<Recorder>();
			try
			{
				if (!master.IsSupportedEnvironment) return list;
				for (int i = 0; i < master.Count; i++)
				{
					string id = master[i];
					IDiscRecorder2 rec = null;
					try
					{
						rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
						rec.InitializeDiscRecorder(id);
						list.Add(new Recorder(id, rec.VendorId, rec.ProductId));
					}
					catch (COMException) { }
					finally { Discs.Release(rec); }
				}
			}
			catch (COMException ex) { throw BurnException.From(ex); }
			return list;
		}

		public void Dispose()
		{
			Discs.Release(master);
			master = null;
			if (instance == this) instance = null;
		}
	}

	/// <summary>
	/// One drive, known by its IMAPI2 unique id. Each question opens the drive anew and releases it.
	/// </summary>
	public class Recorder
	{
		internal readonly string Id;
		private readonly string name;

		internal Recorder(string id, string vendor, string product)
		{
			Id = id;
			name = ((vendor ?? "").Trim() + " " + (product ?? "").Trim()).Trim();
		}

		/// <summary>
		/// The disc now in the drive.
		/// </summary>
		public Media CurrentMedia
		{
			get
			{
				return Use(delegate(IDiscRecorder2 rec, IDiscFormat2Data fmt)
				{
					if (!fmt.IsRecorderSupported(rec)) throw new BurnException("This drive can't write discs.");
					if (!fmt.IsCurrentMediaSupported(rec)) throw new BurnException("Insert a writable disc and try again.");
					fmt.Recorder = rec;
					var media = new Media();
					foreach (object s in fmt.SupportedWriteSpeeds ?? new object[0])
						media.WriteSpeed.Add(Media.ToKbs(Convert.ToInt32(s)));
					return media;
				});
			}
		}

		// Opens the drive and a data writer for it, runs f, and releases both
		internal T Use<T>(Func<IDiscRecorder2, IDiscFormat2Data, T> f)
		{
			IDiscRecorder2 rec = null;
			IDiscFormat2Data fmt = null;
			try
			{
				rec = Open();
				fmt = Clsid.Create<IDiscFormat2Data>(Clsid.DiscFormat2Data);
				return f(rec, fmt);
			}
			catch (Exception ex) when (!(ex is BurnException)) { throw BurnException.From(ex); }
			finally { Discs.Release(fmt); Discs.Release(rec); }
		}

		internal IDiscRecorder2 Open()
		{
			var rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
			rec.InitializeDiscRecorder(Id);
			return rec;
		}

		public override string ToString()
		{
			return name.Length > 0 ? name : "Optical drive";
		}
	}

	/// <summary>
	/// A disc in a drive.
	/// </summary>
	public class Media
	{
		/// <summary>
		/// The write speeds the drive offers for this disc, in Kb/s (KiB per second).
		/// </summary>
		public List<int> WriteSpeed = new List<int>();

		// IMAPI2 counts speeds in 2048-byte sectors per second
		internal static int ToKbs(int sectorsPerSecond) { return sectorsPerSecond * 2; }
		internal static int ToSectors(int kbs) { return kbs / 2; }
	}

	public static class BurnHelper
	{
		/// <summary>
		/// True when the drive writes discs and the disc in it is one it can write.
		/// </summary>
		public static bool CanWriteMedia(Recorder recorder)
		{
			return recorder.Use((rec, fmt) => fmt.IsRecorderSupported(rec) && fmt.IsCurrentMediaSupported(rec));
		}

		public static bool IsMediaBlank(Recorder recorder)
		{
			return recorder.Use(delegate(IDiscRecorder2 rec, IDiscFormat2Data fmt)
			{
				fmt.Recorder = rec;
				return fmt.MediaPhysicallyBlank || fmt.MediaHeuristicallyBlank;
			});
		}
	}

	/// <summary>
	/// The progress figures of a write, as the drive reports them.
	/// </summary>
	public class WriteEngine
	{
		public int PercentProgress;		// 0..100
		public int SectorCount;
		public int LastReadLba;
		public int LastWrittenLba;
	}

	public class WriteEventArgs : EventArgs
	{
		public Enums.IMAPI_DATA_WRITE_ACTION Action;
		public WriteEngine WriteEngine = new WriteEngine();
		public int TotalTime;			// seconds
		public int RemainingTime;		// seconds
	}

	/// <summary>
	/// Burns an ISO image on the selected recorder.
	/// </summary>
	public class TortaRener
	{
		private const string Client = "TortaRen.FormTest";

		private static TortaRener instance;
		public static TortaRener Instance
		{
			get { return instance ?? (instance = new TortaRener()); }
		}

		public event EventHandler<WriteEventArgs> ValidatingMedia;
		public event EventHandler<WriteEventArgs> InitializingHardware;
		public event EventHandler<WriteEventArgs> Calibrating;
		public event EventHandler<WriteEventArgs> Writing;
		public event EventHandler<WriteEventArgs> Finalization;
		public event EventHandler CancellingWrite;

		/// <summary>Close (finalize) the disc after writing.</summary>
		public bool CloseMedia { get; set; }
		public bool EjectAfterBurned { get; set; }
		/// <summary>Kb/s as listed in Media.WriteSpeed; 0 = the drive's fastest.</summary>
		public int WriteSpeed { get; set; }

		private Recorder recorder;
		private string isoPath;
		private volatile bool writing, cancel;

		public void SelectRecorder(Recorder recorder)
		{
			this.recorder = recorder;
		}

		public void AttachIsoFile(string path)
		{
			if (!File.Exists(path) || !SectorStream.LooksLikeIso(path))
				throw new BurnException("This file is not an ISO image.");
			isoPath = path;
		}

		/// <summary>
		/// Writes the attached image to the disc in the selected recorder and returns when the
		/// drive is done; the stage events are raised on the way.
		/// </summary>
		public void Write()
		{
			if (recorder == null) throw new BurnException("No recorder is selected.");
			if (isoPath == null) throw new BurnException("No ISO image is attached.");
			IDiscRecorder2 rec = null;
			IDiscFormat2Data fmt = null;
			SectorStream stream = null;
			bool locked = false, burned = false;
			cancel = false;
			writing = true;
			try
			{
				rec = recorder.Open();
				fmt = Clsid.Create<IDiscFormat2Data>(Clsid.DiscFormat2Data);
				if (!fmt.IsRecorderSupported(rec)) throw new BurnException("This drive can't write discs.");
				if (!fmt.IsCurrentMediaSupported(rec)) throw new BurnException("Insert a writable disc and try again.");
				fmt.Recorder = rec;
				fmt.ClientName = Client;
				fmt.ForceMediaToBeClosed = CloseMedia;
				if (WriteSpeed > 0) fmt.SetWriteSpeed(Media.ToSectors(WriteSpeed), false);

				stream = new SectorStream(isoPath, 2048);

				rec.AcquireExclusiveAccess(false, Client);
				locked = true;
				rec.DisableMcn();

				// The drive calls back on the writing thread; a cancel asked for meanwhile is
				// passed on from there, as the main program does.
				var sink = new DataWriteSink();
				IDiscFormat2Data fmtRef = fmt;
				bool cancelled = false;
				sink.OnUpdate = delegate(object progress)
				{
					try
					{
						if (cancel && !cancelled)
						{
							cancelled = true;
							fmtRef.CancelWrite();
						}
						var a = progress as IDiscFormat2DataEventArgs;
						if (a != null) Raise(a);
					}
					catch { }
					finally
					{
						if (progress != null && Marshal.IsComObject(progress)) Marshal.ReleaseComObject(progress);
					}
				};
				using (new EventLink(fmt, typeof(DDiscFormat2DataEvents).GUID, sink))
					fmt.Write(stream);
				burned = true;
			}
			catch (Exception ex) when (!(ex is BurnException) && !(ex is IOException)) { throw BurnException.From(ex); }
			finally
			{
				writing = false;
				if (locked) { try { rec.EnableMcn(); } catch { } try { rec.ReleaseExclusiveAccess(); } catch { } }
				if (burned && EjectAfterBurned) { try { rec.EjectMedia(); } catch { } }
				if (stream != null) stream.Dispose();
				Discs.Release(fmt);
				Discs.Release(rec);
			}
		}

		/// <summary>
		/// Stops the write that is running; Write then ends with a BurnException.
		/// </summary>
		public void CancelWrite()
		{
			if (!writing) throw new BurnException("No write is in progress.");
			cancel = true;
			var h = CancellingWrite;
			if (h != null) h(this, EventArgs.Empty);
		}

		// One drive update as a stage event. Formatting has no event of its own and goes out as
		// Writing; completed and verifying go out as Finalization.
		private void Raise(IDiscFormat2DataEventArgs a)
		{
			var e = new WriteEventArgs
			{
				Action = (Enums.IMAPI_DATA_WRITE_ACTION)(int)a.CurrentAction,
				TotalTime = a.TotalTime,
				RemainingTime = a.RemainingTime
			};
			e.WriteEngine.SectorCount = a.SectorCount;
			e.WriteEngine.LastReadLba = a.LastReadLba;
			e.WriteEngine.LastWrittenLba = a.LastWrittenLba;
			switch (a.CurrentAction)
			{
				case WriteAction.ValidatingMedia:
				case WriteAction.FormattingMedia:
				case WriteAction.InitializingHardware:
				case WriteAction.CalibratingPower:
					e.WriteEngine.PercentProgress = 0;
					break;
				case WriteAction.WritingData:
					if (a.SectorCount > 0)
						e.WriteEngine.PercentProgress = (int)Math.Max(0, Math.Min(100, ((long)a.LastWrittenLba - a.StartLba) * 100 / a.SectorCount));
					break;
				default:
					e.WriteEngine.PercentProgress = 100;
					break;
			}

			EventHandler<WriteEventArgs> h;
			switch (a.CurrentAction)
			{
				case WriteAction.ValidatingMedia: h = ValidatingMedia; break;
				case WriteAction.InitializingHardware: h = InitializingHardware; break;
				case WriteAction.CalibratingPower: h = Calibrating; break;
				case WriteAction.FormattingMedia:
				case WriteAction.WritingData: h = Writing; break;
				default: h = Finalization; break;
			}
			if (h != null) h(this, e);
		}
	}
}
