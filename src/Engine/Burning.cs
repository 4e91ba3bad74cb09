/*
 * Drives the Windows IMAPI2 COM objects to write ISO images and sets of files as data discs, to
 * erase rewritable discs and to burn track-at-once audio CDs, and reads disc state for the erase
 * and audio screens. BurnIso and BurnFiles both hand WriteData a callback that builds the IStream
 * to write and its size in bytes. WriteData opens the recorder, checks the media and the capacity,
 * takes exclusive access, writes while relaying progress events, unlocks the drive and then may
 * run a verification callback given the drive letter. Data and audio writes react to the
 * CancellationToken by calling the cancel method from inside their event sink. COM objects are
 * released in finally blocks, and MCN and exclusive access are restored only when this call took
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using TortaRen.Engine.Imapi;
using TortaRen.UI;

namespace TortaRen.Engine
{
	internal static class Burning
	{
		/// <summary>
		/// Passed to the format objects and to AcquireExclusiveAccess, so it is the name other
		/// programs see as the drive's exclusive owner.
		/// </summary>
		private const string Client = "TortaRen.org";

		/// <summary>
		/// Returns true only when verification ran and finished without throwing. A failed burn
		/// throws BurnError or OperationCanceledException. makeSource runs after the recorder and
		/// media checks and receives the configured objects. Its byte count feeds the capacity
		/// check.
		/// </summary>
		private static bool WriteData(BurnOptions o, Func<IDiscRecorder2, IDiscFormat2Data, Tuple<IStream, long>> makeSource,
			Action<char> verify, Action<JobProgress> report, CancellationToken ct)
		{
			IDiscRecorder2 rec = null;
			IDiscFormat2Data burn = null;
			// Stays '\0' when the drive reports no volume path, which later makes verification be
			// skipped.
			char verifyLetter = '\0';
			// Read by the finally blocks and the event delegate: locked gates unlocking, burned
			// gates ejecting, and cancelled keeps CancelWrite to a single call.
			bool locked = false, cancelled = false, burned = false, verified = false;
			try
			{
				// The inner finally unlocks the drive and releases the format object before
				// verification, so the disc can be read back. The outer finally ejects and
				// releases the recorder only after verification.
				try
				{
					report(new JobProgress { Stage = "PREPARING", Log = "Opening the burner" });
					rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
					rec.InitializeDiscRecorder(o.RecorderId);
					object[] letters = rec.VolumePathNames;
					// Takes only the first character of the first path, for example "E:\\" gives
					// 'E'.
					if (letters != null && letters.Length > 0) verifyLetter = letters[0].ToString()[0];

					burn = Clsid.Create<IDiscFormat2Data>(Clsid.DiscFormat2Data);
					if (!burn.IsRecorderSupported(rec)) throw new BurnError("This drive can't write discs.");
					if (!burn.IsCurrentMediaSupported(rec))
						throw new BurnError("Insert a writable disc and try again.");
					burn.Recorder = rec;
					burn.ClientName = Client;
					burn.ForceMediaToBeClosed = o.Close;
					if (o.Overwrite) burn.ForceOverwrite = true;

					Tuple<IStream, long> src = makeSource(rec, burn);
					long bytes = src.Item2;
					// Sectors are 2048 bytes. For example, 2,295,104 free sectors give
					// 4,700,372,992 bytes.
					long free = (long)burn.FreeSectorsOnMedia * 2048;
					// When overwriting, the whole disc is usable, so the larger of the free and
					// total sizes is used.
					if (o.Overwrite) free = Math.Max(free, (long)burn.TotalSectorsOnMedia * 2048);
					// A free size of zero skips this check and leaves any capacity error to the
					// write itself.
					if (free > 0 && bytes > free)
						throw new BurnError("The data is " + Theme.Size(bytes) + " but the disc only holds " + Theme.Size(free) + ".");

					// A speed the drive rejects is ignored and the drive's default speed stays.
					if (o.Speed > 0) { try { burn.SetWriteSpeed(o.Speed, false); } catch { } }

					// If another program has taken the drive, the write would
					// fail on its first sector. Ask first instead.
					if (!string.IsNullOrEmpty(rec.ExclusiveAccessOwner))
						throw new BurnError("The burner is being used by " + rec.ExclusiveAccessOwner + ". Close it and try again.");
					// Taking the drive so nobody else can use it
					// is what stops a write failing halfway.
					rec.AcquireExclusiveAccess(false, Client);
					// Set right after acquiring, so the finally block releases only a lock this
					// call actually took.
					locked = true;
					rec.DisableMcn();

					// Last action seen. A Log line is added only when the action changes, so each
					// stage is logged once rather than on every event.
					WriteAction current = (WriteAction)(-1);
					var sink = new DataWriteSink();
					IDiscFormat2Data fmtRef = burn;
					// Runs on each progress event of the write. It is the only place where
					// cancellation reaches a write that is already running.
					sink.OnUpdate = delegate(object progress)
					{
						try
						{
							// After CancelWrite, burn.Write ends with a COMException, which the
							// catch below turns into OperationCanceledException.
							if (ct.IsCancellationRequested && !cancelled)
							{
								cancelled = true;
								fmtRef.CancelWrite();
							}
							var a = progress as IDiscFormat2DataEventArgs;
							if (a == null) return;
							WriteAction act = a.CurrentAction;
							var p = new JobProgress { Remaining = a.RemainingTime };
							switch (act)
							{
								case WriteAction.ValidatingMedia: p.Stage = "CHECKING DISC"; break;
								case WriteAction.FormattingMedia: p.Stage = "FORMATTING"; break;
								case WriteAction.InitializingHardware: p.Stage = "STARTING DRIVE"; break;
								case WriteAction.CalibratingPower: p.Stage = "CALIBRATING LASER"; break;
								case WriteAction.WritingData:
									p.Stage = "BURNING";
									long total = a.SectorCount;
									// For example, StartLba 0, LastWrittenLba 1000 and SectorCount
									// 4000 give 25% and a detail of 2,048,000 of 8,192,000 bytes.
									long done = (long)a.LastWrittenLba - a.StartLba;
									// Clamped to 0–100 and skipped when SectorCount is zero, so
									// the percentage never divides by zero.
									if (total > 0) p.Percent = Math.Max(0f, Math.Min(100f, done * 100f / total));
									p.Detail = Theme.Size(Math.Max(0, done) * 2048) + " of " + Theme.Size(total * 2048);
									break;
								case WriteAction.Finalization: p.Stage = "CLOSING DISC"; break;
								case WriteAction.Verifying: p.Stage = "CHECKING"; break;
								case WriteAction.Completed: p.Stage = "BURNED"; p.Percent = 100; break;
							}
							if (act != current)
							{
								current = act;
								// Pretty turns "CHECKING DISC" into "Checking disc".
								p.Log = Pretty(p.Stage);
							}
							// Any exception here is swallowed, so a failing report can't break the
							// COM event callback.
							report(p);
						}
						catch { }
						finally
						{
							// Each event argument is a COM object and is released on every path,
							// including the early return above.
							if (progress != null && Marshal.IsComObject(progress)) Marshal.ReleaseComObject(progress);
						}
					};

					report(new JobProgress { Stage = "STARTING DRIVE", Log = "Writing " + Theme.Size(bytes) });
					// The sink is connected only while Write runs, and disposing the link
					// disconnects it.
					using (new EventLink(burn, typeof(DDiscFormat2DataEvents).GUID, sink))
						try { burn.Write(src.Item1); }
						catch (COMException ex)
						{
							// A set flag, a cancelled token or this HRESULT all count as
							// cancellation. Any other COM failure becomes a BurnError with the
							// friendly text.
							if (cancelled || ct.IsCancellationRequested || ex.ErrorCode == unchecked((int)0xC0AA0002))
								throw new OperationCanceledException();
							throw new BurnError(Errors.Friendly(ex));
						}
					// Write can return normally after CancelWrite, so the flag is checked again
					// here.
					if (cancelled) throw new OperationCanceledException();
					burned = true;
					report(new JobProgress { Stage = "BURNED", Percent = 100, Log = "Disc written" });
				}
				finally
				{
					// Each step is wrapped in its own try, so a failing EnableMcn still lets
					// exclusive access be released.
					if (rec != null && locked) { try { rec.EnableMcn(); } catch { } try { rec.ReleaseExclusiveAccess(); } catch { } }
					// The recorder is kept until the outer finally because ejecting still needs
					// it.
					Discs.Release(burn);
				}

				// Verification is its own pass, reading the disc back.
				if (o.Verify && verify != null && !ct.IsCancellationRequested)
				{
					if (verifyLetter == 0)
						report(new JobProgress { Log = "Verification skipped: the burner has no drive letter" });
					else
						try { verify(verifyLetter); verified = true; }
						catch (UnauthorizedAccessException) { report(new JobProgress { Log = "Verification skipped: Windows needs administrator rights to read the disc back" }); }
				}
				// False when verification was off, the token was cancelled, the drive had no
				// letter or access was denied.
				return verified;
			}
			finally
			{
				// Ejecting waits until after verification, which has to read the disc.
				if (burned && o.Eject && rec != null) { try { rec.EjectMedia(); } catch { } }
				Discs.Release(rec);
			}
		}

		private static string Pretty(string stage)
		{
			// A null or empty stage gives a null Log, so no log line is added.
			if (string.IsNullOrEmpty(stage)) return null;
			return char.ToUpperInvariant(stage[0]) + stage.Substring(1).ToLowerInvariant();
		}

		public static bool BurnIso(string isoPath, BurnOptions o, Action<JobProgress> report, CancellationToken ct)
		{
			// Checked before the drive is opened, so a wrong file never locks the burner.
			if (!SectorStream.LooksLikeIso(isoPath))
				throw new BurnError("This file is not an ISO image. To burn videos, photos or other files use DATA DISC.");
			// Declared outside the callback, so it is disposed only after WriteData has finished
			// writing and verifying.
			SectorStream stream = null;
			try
			{
				return WriteData(o, delegate(IDiscRecorder2 rec, IDiscFormat2Data fmt)
				{
					stream = new SectorStream(isoPath, 2048);
					// Padded marks an image length that isn't a multiple of 2048; the message
					// tells the user how the last sector is filled.
					if (stream.Padded)
						report(new JobProgress { Log = "The image size isn't a whole number of sectors: the last sector is completed with zeros." });
					report(new JobProgress { Log = "Image: " + Path.GetFileName(isoPath) });
					// Length is the byte count that WriteData compares with the free space on the
					// disc.
					return Tuple.Create((IStream)stream, stream.Length);
				}, (char letter) => DiscIO.VerifyAgainstFile(letter, isoPath, report, ct), report, ct);
			}
			finally { if (stream != null) stream.Dispose(); }
		}

		// Data disc: the user's files and folders become the image, read
		// from their real place on disk.
		public static void BurnFiles(IList<string> items, string label, BurnOptions o, Action<JobProgress> report, CancellationToken ct)
		{
			IFileSystemImage fsi = null;
			IFileSystemImageResult res = null;
			IStream img = null;
			var fileStreams = new List<IStream>();	// kept alive: the image reads from them while it's being written
			try
			{
				// The result is discarded; a verification mismatch still stops the job by throwing
				// BurnError.
				WriteData(o, delegate(IDiscRecorder2 rec, IDiscFormat2Data fmt)
				{
					report(new JobProgress { Stage = "PREPARING FILES", Log = "Preparing " + items.Count + " items" });
					fsi = Clsid.Create<IFileSystemImage>(Clsid.FileSystemImage);
					// Lets the image defaults follow the disc in the recorder before the file
					// systems are chosen.
					fsi.ChooseImageDefaults(rec);
					// Files of 4 GB and more: the disc uses UDF only
					bool big =
						items.Any(p => File.Exists(p) && new FileInfo(p).Length >= 4294967295L) ||
						items.Any(p => Directory.Exists(p) && SafeEnum(p).Any(f => f.Length >= 4294967295L));
					// 4294967295 is 2^32 − 1. Any single file of at least that size gives UDF
					// alone. Folders that SafeEnum can't read count as empty here.
					fsi.FileSystemsToCreate = big ? FsiFileSystems.UDF : (FsiFileSystems.UDF | FsiFileSystems.ISO9660 | FsiFileSystems.Joliet);
					if (big) report(new JobProgress { Log = "Files over 4 GB: the disc uses UDF only" });
					fsi.VolumeName = IsoBuilder.CleanLabel(label);

					var sink = new ImageSink();
					// Holds the TickCount of the last report. Updates within 150 ms of it are
					// dropped: reports at 1000 and 1160 go out, one at 1100 does not.
					long last = 0;
					sink.OnUpdate = delegate(string file, int copied, int total)
					{
						if (Environment.TickCount - last < 150) return;
						last = Environment.TickCount;
						report(new JobProgress { Stage = "PREPARING FILES", Detail = Path.GetFileName(file ?? string.Empty) });
					};
					// The sink is attached only while items are added; CreateResultImage runs
					// after the link is disposed.
					using (new EventLink(fsi, typeof(DFileSystemImageEvents).GUID, sink))
					{
						foreach (string path in items)
						{
							// Checked between items only, so a single large AddTree can't be
							// interrupted.
							ct.ThrowIfCancellationRequested();
							try
							{
								// With true, the folder keeps its own name under the root, which
								// is the layout VerifyFiles expects (root\name\relative path).
								if (Directory.Exists(path)) fsi.Root.AddTree(path, true);
								else
								{
									IStream s;
									// STGM_READ | STGM_SHARE_DENY_WRITE
									int hr = Native.SHCreateStreamOnFileEx(path, 0x20u, 0u, false, IntPtr.Zero, out s);
									// Any non-zero HRESULT stops the whole burn instead of leaving
									// the file out.
									if (hr != 0) throw new BurnError("Can't open " + Path.GetFileName(path) + ".");
									// Kept before AddFile, so the stream is released in finally
									// even if AddFile throws.
									fileStreams.Add(s);
									fsi.Root.AddFile(Path.GetFileName(path), s);
								}
							}
							catch (COMException ex)
							{
								// two items with the same name must never be
								// hidden behind a silent skip
								if (ex.ErrorCode == unchecked((int)0xC0AAB112))
									throw new BurnError("Two items have the same name: " + Path.GetFileName(path) + ".");
								throw new BurnError("Can't add " + Path.GetFileName(path) + ": " + Errors.Friendly(ex));
							}
						}
					}
					report(new JobProgress { Log = fsi.FileCount + " files, " + fsi.DirectoryCount + " folders" });
					// Any COM failure here becomes one message about size or preparation.
					try { res = fsi.CreateResultImage(); }
					catch (COMException ex) { throw new BurnError("The files don't fit on this disc or can't be prepared (" + Errors.Friendly(ex) + ").") ; }
					img = res.ImageStream;
					// Size in bytes, for example 100,000 blocks of 2048 bytes give 204,800,000.
					return Tuple.Create(img, (long)res.TotalBlocks * res.BlockSize);
				}, (char letter) => VerifyFiles(letter, items, report, ct), report, ct);
			}
			finally
			{
				// Released after WriteData returns, because the image stream reads from the file
				// streams during the write.
				if (img != null) { try { Marshal.ReleaseComObject(img); } catch { } }
				foreach (IStream s in fileStreams) { try { Marshal.ReleaseComObject(s); } catch { } }
				Discs.Release(res);
				Discs.Release(fsi);
			}
		}

		// The file list verification: every file burned must match the copy
		// on the user's disk, byte for byte. Paths of files and folders are
		// kept exactly as added (nothing is renamed or reorganized).
		private static void VerifyFiles(char letter, IList<string> items, Action<JobProgress> report, CancellationToken ct)
		{
			report(new JobProgress { Stage = "VERIFYING", Percent = 0, Log = "Checking the files on the disc" });
			// For example 'E' gives "E:\\".
			string root = letter + ":\\";
			var pairs = new List<Tuple<string, string>>();	// disk path, disc path
			foreach (string path in items)
			{
				if (Directory.Exists(path))
				{
					// TrimEnd lets "C:\\Photos\\" give the name "Photos".
					string name = Path.GetFileName(path.TrimEnd('\\'));
					// For example, C:\Photos\a\b.jpg maps to E:\Photos\a\b.jpg: Substring drops
					// the folder path and its separator.
					foreach (FileInfo f in SafeEnum(path))
						pairs.Add(Tuple.Create(f.FullName, Path.Combine(root, name, f.FullName.Substring(path.TrimEnd('\\').Length + 1))));
				}
				else pairs.Add(Tuple.Create(path, Path.Combine(root, Path.GetFileName(path))));
			}
			// The drive may still be remounting the disc: poll for the first
			// file before declaring anything missing.
			DateTime giveUp = DateTime.Now.AddSeconds(90);
			// Only the first pair is polled, about every 1.5 s for up to 90 s. An empty list skips
			// the wait.
			while (pairs.Count > 0 && !File.Exists(pairs[0].Item2))
			{
				ct.ThrowIfCancellationRequested();
				if (DateTime.Now > giveUp)
					throw new BurnError("Windows doesn't show the files on the disc yet. Eject it, insert it again and check the files.");
				report(new JobProgress { Stage = "WAITING FOR DRIVE" });
				Thread.Sleep(1500);
			}
			// Sizes come from the copies on disk and are used only for the progress percentage and
			// time estimate.
			long totalBytes = pairs.Sum(x => new FileInfo(x.Item1).Length), verifiedBytes = 0;
			// Both 1 MiB buffers are reused for every file.
			var buf = new byte[1024 * 1024];
			var onDisc = new byte[1024 * 1024];
			DateTime started = DateTime.Now;
			foreach (Tuple<string, string> p in pairs)
			{
				if (!File.Exists(p.Item2)) throw new BurnError("Verification failed: " + Path.GetFileName(p.Item1) + " is missing on the disc.");
				using (var a = new FileStream(p.Item1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
				using (var b = new FileStream(p.Item2, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
				{
					// Checking the size first means the byte loop below only compares files of
					// equal length.
					if (a.Length != b.Length)
						throw new BurnError("Verification failed: " + Path.GetFileName(p.Item1) + " has a different size on the disc.");
					while (true)
					{
						ct.ThrowIfCancellationRequested();
						int n = a.Read(buf, 0, buf.Length);
						if (n <= 0) break;
						// A single Read may return fewer bytes, so the disc is read until it
						// matches the n bytes read from disk. A shorter result means the read from
						// the disc failed.
						int m = 0; while (m < n) { int r = b.Read(onDisc, m, n - m); if (r <= 0) break; m += r; }
						if (m != n) throw new BurnError("Verification failed: can't read " + Path.GetFileName(p.Item1) + " from the disc.");
						for (int i = 0; i < n; i++) if (buf[i] != onDisc[i])
							throw new BurnError("Verification failed: " + Path.GetFileName(p.Item1) + " is different on the disc.");
						verifiedBytes += n;
						double secs = (DateTime.Now - started).TotalSeconds;
						report(new JobProgress
						{
							Stage = "VERIFYING",
							Percent = totalBytes > 0 ? verifiedBytes * 100f / totalBytes : 100,
							Remaining = secs > 2 && verifiedBytes > 0 ? (int)((totalBytes - verifiedBytes) / (verifiedBytes / secs)) : -1,
							Detail = Path.GetFileName(p.Item1)
						});
					}
				}
			}
			report(new JobProgress { Stage = "VERIFIED", Percent = 100, Log = "Verification passed: all " + pairs.Count + " files match" });
		}

		private static IEnumerable<FileInfo> SafeEnum(string dir)
		{
			// ToList forces the whole walk inside the try, so an access error anywhere gives an
			// empty list instead of an exception during later enumeration.
			try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).ToList(); }
			catch { return Enumerable.Empty<FileInfo>(); }
		}

		/// <summary>
		/// Errors from the COM calls end up in Message instead of being thrown. Present, CanBurn
		/// and Rewritable are set only for a disc that can be erased.
		/// </summary>
		public static MediaInfo ReadEraseMedia(Burner burner)
		{
			var info = new MediaInfo();
			IDiscRecorder2 rec = null;
			IDiscFormat2Erase er = null;
			try
			{
				rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
				rec.InitializeDiscRecorder(burner.Id);
				er = Clsid.Create<IDiscFormat2Erase>(Clsid.DiscFormat2Erase);
				if (!er.IsRecorderSupported(rec)) { info.Message = "This drive can't erase discs."; return info; }
				if (!er.IsCurrentMediaSupported(rec))
				{
					// Tells "no disc" apart from "unsupported disc" through the drive letter. A
					// drive without a letter is reported as empty.
					bool present = burner.Letter != 0 && Native.MediaReady(burner.Letter);
					info.Present = present;
					info.Message = present ? "This disc can't be erased. Only CD-RW and DVD-RW discs need erasing." : "No disc in the drive.";
					return info;
				}
				er.Recorder = rec;
				info.Present = info.CanBurn = info.Rewritable = true;
				info.Type = er.CurrentPhysicalMediaType;
				info.Blank = er.MediaPhysicallyBlank;
				info.Message = Discs.TypeName(info.Type) +
					(info.Blank ? " is already blank (you can erase it anyway)" : " with data  ·  ready to erase");
			}
			catch (COMException ex) { info.Message = Errors.Friendly(ex); }
			catch (Exception ex) { info.Message = ex.Message; }
			finally { Discs.Release(er); Discs.Release(rec); }
			// Also reached after the early returns above, since those return the same object.
			return info;
		}

		public static void Erase(string recorderId, bool full, bool eject, Action<JobProgress> report, CancellationToken ct)
		{
			IDiscRecorder2 rec = null;
			IDiscFormat2Erase er = null;
			bool locked = false;
			try
			{
				rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
				rec.InitializeDiscRecorder(recorderId);
				er = Clsid.Create<IDiscFormat2Erase>(Clsid.DiscFormat2Erase);
				// Only the media is checked, and the lock is taken after configuring the erase
				// object.
				if (!er.IsCurrentMediaSupported(rec)) throw new BurnError("Insert a CD-RW or DVD-RW disc.");
				er.Recorder = rec;
				er.ClientName = Client;
				er.FullErase = full;
				rec.AcquireExclusiveAccess(false, Client);
				locked = true;
				rec.DisableMcn();
				var sink = new EraseSink();
				sink.OnUpdate = delegate(int elapsed, int total)
				{
					// Capped at 99 so that 100 shows only after EraseMedia returns. For example,
					// elapsed 30 of 120 gives 25% and 90 remaining; a total of 0 gives -1.
					float pct = total > 0 ? Math.Min(99, elapsed * 100f / total) : -1;
					report(new JobProgress { Stage = "ERASING", Percent = pct, Remaining = total > 0 ? total - elapsed : -1 });
				};
				report(new JobProgress { Stage = "ERASING", Log = (full ? "Full" : "Quick") + " erase started (it can't be stopped once running)" });
				using (new EventLink(er, typeof(DDiscFormat2EraseEvents).GUID, sink))
					try { er.EraseMedia(); }
					catch (COMException ex) { throw new BurnError(Errors.Friendly(ex)); }
				report(new JobProgress { Stage = "ERASED", Percent = 100, Log = "The disc is blank now" });
				// Ejects while the drive is still locked. A failed eject is ignored.
				if (eject) { try { rec.EjectMedia(); } catch { } }
			}
			finally
			{
				// Runs on success and failure alike, and only when this call acquired the lock.
				if (rec != null && locked) { try { rec.EnableMcn(); } catch { } try { rec.ReleaseExclusiveAccess(); } catch { } }
				Discs.Release(er); Discs.Release(rec);
			}
		}

		/// <summary>
		/// Reads the disc through both the track-at-once and the data format objects. Only a blank
		/// disc sets CanBurn and keeps the speed list.
		/// </summary>
		public static MediaInfo ReadAudioMedia(Burner burner)
		{
			var info = new MediaInfo();
			IDiscRecorder2 rec = null;
			IDiscFormat2TrackAtOnce tao = null;
			IDiscFormat2Data any = null;
			try
			{
				rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
				rec.InitializeDiscRecorder(burner.Id);
				tao = Clsid.Create<IDiscFormat2TrackAtOnce>(Clsid.DiscFormat2TrackAtOnce);
				if (!tao.IsRecorderSupported(rec)) { info.Message = "This drive can't write audio CDs."; return info; }
				if (!tao.IsCurrentMediaSupported(rec))
				{
					// no disc and a DVD look the same from here
					bool present = burner.Letter != 0 && Native.MediaReady(burner.Letter);
					info.Present = present;
					info.Message = present ? "Audio CDs need a blank CD-R or CD-RW (DVDs can't be used)." : "No disc in the drive.";
					return info;
				}
				info.Present = true;
				// The data format object serves only to read the type, blank state, free sectors
				// and speeds; it is never used to write.
				any = Clsid.Create<IDiscFormat2Data>(Clsid.DiscFormat2Data);
				int free = 0;
				if (any.IsCurrentMediaSupported(rec))
				{
					any.Recorder = rec;
					info.Type = any.CurrentPhysicalMediaType;
					info.Blank = any.MediaPhysicallyBlank || any.MediaHeuristicallyBlank;
					free = any.FreeSectorsOnMedia;
					// only speeds both the drive and the disc accept
					try
					{
						var seen = new HashSet<string>();
						info.Speeds.Add(new SpeedChoice { SectorsPerSecond = 0, Text = "MAX (recommended)" });
						// Speeds are in sectors per second, and 75 is 1x: 3000 gives "40x".
						// Non-positive values and repeats of the same rounded text are dropped.
						foreach (object v in any.SupportedWriteSpeeds ?? new object[0])
						{
							int s = Convert.ToInt32(v);
							string t = Math.Round(s / 75.0).ToString("0") + "x";
							if (s > 0 && seen.Add(t)) info.Speeds.Add(new SpeedChoice { SectorsPerSecond = s, Text = t });
						}
					}
					catch { }
				}
				else
				{
					// When the data object rejects the media, the type is assumed to be CD-R and
					// the blank state comes from the track-at-once object.
					info.Blank = tao.MediaPhysicallyBlank || tao.MediaHeuristicallyBlank;
					info.Type = MediaType.CdR;
				}
				if (free <= 0) free = 359849;	// 80 min of CD-R
				info.Rewritable = info.Type == MediaType.CdRw;
				// With the fallback, 359849 / 75 = 4797 seconds, which the message shows as 79
				// minutes. Raw audio uses 2352 bytes per sector.
				info.FreeSeconds = free / 75;
				info.FreeBytes = free * 2352L;
				if (!info.Blank)
				{
					info.Message = Discs.TypeName(info.Type) + " is not blank" + (info.Rewritable ? "  ·  erase it first" : string.Empty);
					// A disc that isn't blank shows no speeds and CanBurn stays false.
					info.Speeds.Clear();
				}
				else
				{
					info.CanBurn = true;
					info.Message = "Blank " + Discs.TypeName(info.Type) + "  ·  " + (info.FreeSeconds / 60) + " minutes of music";
					// Gives a blank disc at least the MAX choice when the speed list could not be
					// read.
					if (info.Speeds.Count == 0) info.Speeds.Add(new SpeedChoice { SectorsPerSecond = 0, Text = "MAX (recommended)" });
				}
			}
			catch (COMException ex) { info.Message = Errors.Friendly(ex); }
			catch (Exception ex) { info.Message = ex.Message; }
			finally { Discs.Release(any); Discs.Release(tao); Discs.Release(rec); }
			return info;
		}

		// Each track is raw audio, 2352 bytes per sector.
		public static void BurnAudio(IList<string> rawTracks, BurnOptions o, Action<JobProgress> report, CancellationToken ct)
		{
			IDiscRecorder2 rec = null;
			IDiscFormat2TrackAtOnce tao = null;
			bool locked = false, prepared = false, cancelled = false, burned = false;
			try
			{
				rec = Clsid.Create<IDiscRecorder2>(Clsid.DiscRecorder2);
				rec.InitializeDiscRecorder(o.RecorderId);
				tao = Clsid.Create<IDiscFormat2TrackAtOnce>(Clsid.DiscFormat2TrackAtOnce);
				if (!tao.IsCurrentMediaSupported(rec)) throw new BurnError("Insert a blank CD-R or CD-RW.");
				tao.Recorder = rec;
				tao.ClientName = Client;
				// False means the CD is closed when ReleaseMedia runs.
				tao.DoNotFinalizeMedia = false;

				// Needed space in sectors, rounded down. For example, 42,336,000 bytes give 18,000
				// sectors, which is 240 seconds.
				long needed = rawTracks.Sum(t => new FileInfo(t).Length / 2352L);
				rec.AcquireExclusiveAccess(false, Client);
				locked = true;
				rec.DisableMcn();

				int trackNo = 0;
				// Sectors of finished tracks, so the percentage covers the whole CD and not just
				// the current track.
				long doneBefore = 0;
				var sink = new TaoSink();
				IDiscFormat2TrackAtOnce taoRef = tao;
				sink.OnUpdate = delegate(object progress)
				{
					try
					{
						// After CancelAddTrack, AddAudioTrack throws a COMException, which the
						// track loop turns into OperationCanceledException.
						if (ct.IsCancellationRequested && !cancelled)
						{
							cancelled = true;
							taoRef.CancelAddTrack();
						}
						var a = progress as IDiscFormat2TrackAtOnceEventArgs;
						if (a == null) return;
						var p = new JobProgress { Remaining = a.RemainingTime };
						if (a.CurrentAction == TaoAction.Writing)
						{
							// For example, doneBefore 18,000 with 9,000 sectors written and needed
							// 36,000 gives 75%.
							long done = doneBefore + Math.Max(0, (long)a.LastWrittenLba - a.StartLba);
							// Max(1, needed) avoids dividing by zero when all tracks are empty.
							p.Percent = Math.Min(100, done * 100f / Math.Max(1, needed));
							p.Stage = "BURNING TRACK " + trackNo;
							p.Detail = "Track " + trackNo + " of " + rawTracks.Count;
						}
						else if (a.CurrentAction == TaoAction.Finishing) p.Stage = "CLOSING CD";
						else p.Stage = "PREPARING";
						report(p);
					}
					catch { }
					finally
					{
						if (progress != null && Marshal.IsComObject(progress)) Marshal.ReleaseComObject(progress);
					}
				};

				using (new EventLink(tao, typeof(DDiscFormat2TrackAtOnceEvents).GUID, sink))
				{
					report(new JobProgress { Stage = "PREPARING", Log = "Preparing the CD" });
					// Setting prepared makes the finally block call ReleaseMedia if anything after
					// this fails.
					try { tao.PrepareMedia(); prepared = true; }
					catch (COMException ex) { throw new BurnError(Errors.Friendly(ex)); }

					int free = 0;
					// Read after PrepareMedia. A failure leaves 0, which skips the capacity check.
					try { free = tao.FreeSectorsOnMedia; } catch { }
					if (free > 0 && needed > free)
						throw new BurnError("The music is " + needed / 75 / 60 + " minutes but the CD holds " + free / 75 / 60 + ".");
					if (o.Speed > 0)
					{
						try { tao.SetWriteSpeed(o.Speed, false); } catch { }
					}

					foreach (string track in rawTracks)
					{
						ct.ThrowIfCancellationRequested();
						trackNo++;
						report(new JobProgress { Stage = "BURNING TRACK " + trackNo, Log = "Burning track " + trackNo });
						// Each track gets its own 2352-byte sector stream, disposed when the track
						// is done.
						using (var s = new SectorStream(track, 2352))
							try { tao.AddAudioTrack(s); }
							catch (COMException ex)
							{
								if (cancelled || ct.IsCancellationRequested) throw new OperationCanceledException();
								throw new BurnError("Track " + trackNo + ": " + Errors.Friendly(ex));
							}
						// Added only after the track is written, so the progress delegate counts
						// the current track from its own StartLba.
						doneBefore += new FileInfo(track).Length / 2352L;
					}
					report(new JobProgress { Stage = "CLOSING CD", Percent = 100, Log = "Closing the CD" });
					// Clearing prepared stops the finally block from calling ReleaseMedia a second
					// time.
					try { tao.ReleaseMedia(); prepared = false; }
					catch (COMException ex) { throw new BurnError(Errors.Friendly(ex)); }
				}
				burned = true;
				report(new JobProgress { Stage = "BURNED", Percent = 100, Log = "Audio CD written" });
			}
			finally
			{
				// Order matters: the media is released first, then the drive is unlocked, then it
				// is ejected.
				if (tao != null && prepared) { try { tao.ReleaseMedia(); } catch { } }
				if (rec != null && locked) { try { rec.EnableMcn(); } catch { } try { rec.ReleaseExclusiveAccess(); } catch { } }
				if (burned && o.Eject && rec != null) { try { rec.EjectMedia(); } catch { } }
				Discs.Release(tao); Discs.Release(rec);
			}
		}
	}
}
