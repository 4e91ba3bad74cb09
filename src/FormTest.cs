/*
 * Drives a single-window disc burn. FormTest_Load fills the drive list from the disc master, and
 * picking a drive fills the speed list. btnWrite_Click checks the chosen recorder and media, then
 * starts the bgwBurn background worker. The worker attaches the chosen image file and calls Write,
 * which blocks while the burner raises stage events; each handler forwards its event through
 * ReportProgress so bgwBurn_ProgressChanged can update the event log, progress bar and counters on
 * the UI thread. EnableControls locks the inputs for the length of a burn and RunWorkerCompleted
 * unlocks them, while bStartedWrite is shared between the worker start and the progress handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TortaRen
{
	/// <summary>
	/// Main window. Burn state lives in the four fields below plus the controls, and the control
	/// properties further down attach their event handlers when they are assigned.
	/// </summary>
	[global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
	public class FormTest : global::System.Windows.Forms.Form
	{

		/// <summary>
		/// Source of the recorder list; disposed in FormTest_FormClosing.
		/// </summary>
		private Imapi.v2.TortaRener.DiscMaster master;
		/// <summary>
		/// Burner that is configured, checked and driven for each burn; its stage events are hooked
		/// in btnWrite_Click.
		/// </summary>
		private Imapi.v2.TortaRener.TortaRener tortaRener;
		/// <summary>
		/// Recorders in the same order as cmbDrives, so cmbDrives.SelectedIndex indexes this list
		/// directly.
		/// </summary>
		private List<Imapi.v2.TortaRener.Recorder> recorders;
		/// <summary>
		/// True once the "Writing media..." log entry has been added for the current burn.
		/// Writing-data events arrive many times, and this flag keeps that entry to one per burn;
		/// it is reset at the start of each bgwBurn_DoWork.
		/// </summary>
		private bool bStartedWrite;

		/// <summary>
		/// Subscribes Load and FormClosing and takes the master and burner instances before
		/// InitializeComponent creates the controls; nothing here reads a control, so these steps
		/// can come first.
		/// </summary>
		public FormTest()
		{
			Load += FormTest_Load;
			FormClosing += FormTest_FormClosing;

			this.master = Imapi.v2.TortaRener.DiscMaster.Instance;
			this.tortaRener = Imapi.v2.TortaRener.TortaRener.Instance;

			this.bStartedWrite = false;

			InitializeComponent();
		}

		/// <summary>
		/// Rebinds the speed list to the write speeds of the media in the newly selected recorder.
		/// Binding cmbDrives in FormTest_Load selects its first item and so runs this once at
		/// startup. Any exception, such as an index of -1 or one thrown by CurrentMedia or
		/// WriteSpeed, is shown as a message and the speed list keeps its previous binding.
		/// </summary>
		private void cmbDrives_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				cmbSpeedWriting.DataSource = this.recorders[cmbDrives.SelectedIndex].CurrentMedia.WriteSpeed;
			}
			catch (Exception ex)
			{
				global::System.Windows.Forms.MessageBox.Show(ex.Message);

			}
		}

		private void FormTest_Load(object sender, EventArgs e)
		{
			// Recorders are fetched once per form load and not refreshed later, so a drive
			// attached after startup does not appear.
			this.recorders = master.GetRecorders();
			cmbDrives.DataSource = this.recorders;
		}

		private void FormTest_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Only the master is disposed here; tortaRener is left as it is.
			master.Dispose();
		}

		private void btnBrowseIso_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog ofd = new OpenFileDialog())
			{
				ofd.AddExtension = true;
				// CheckFileExists means ShowDialog only returns OK for an existing file, and the
				// filter lists only .iso files.
				ofd.CheckFileExists = true;
				ofd.Multiselect = false;
				ofd.Filter = "ISO Image file (.iso)|*.iso";

				if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// txtIsoPath is read-only, so this dialog is the only way the path is set;
					// btnWrite_Click hands it to bgwBurn_DoWork when the burn starts.
					txtIsoPath.Text = ofd.FileName;
				}
			}
		}

		/// <summary>
		/// Checks and configures the burner, then starts the background burn. Nothing starts unless
		/// the worker is idle, the recorder can write its media and the media is blank; each failed
		/// check shows a message and returns with the controls still enabled. Only BurnException
		/// and IOException are caught here.
		/// </summary>
		private void btnWrite_Click(object sender, EventArgs e)
		{


			if (!this.bgwBurn.IsBusy)
			{
				try
				{
					// Removing each handler before adding it keeps one subscription per event, so
					// a second burn does not log each stage twice.
					tortaRener.ValidatingMedia -= tortaRener_ValidatingMedia;
					tortaRener.Calibrating -= tortaRener_Calibrating;
					tortaRener.InitializingHardware -= tortaRener_InitializingHardware;
					tortaRener.Finalization -= tortaRener_Finalization;
					tortaRener.Writing -= tortaRener_Writing;
					tortaRener.CancellingWrite -= tortaRener_CancellingWrite;

					tortaRener.ValidatingMedia += tortaRener_ValidatingMedia;
					tortaRener.Calibrating += tortaRener_Calibrating;
					tortaRener.InitializingHardware += tortaRener_InitializingHardware;
					tortaRener.Finalization += tortaRener_Finalization;
					tortaRener.Writing += tortaRener_Writing;
					tortaRener.CancellingWrite += tortaRener_CancellingWrite;

					// Options and the recorder are set before the checks below, which look at the
					// same recorder.
					tortaRener.CloseMedia = chkClose.Checked;
					tortaRener.EjectAfterBurned = chkEject.Checked;
					if (cmbDrives.SelectedIndex < 0)
					{
						global::System.Windows.Forms.MessageBox.Show("No recorder found.");
						return;
					}
					tortaRener.SelectRecorder(this.recorders[cmbDrives.SelectedIndex]);

					if (!Imapi.v2.TortaRener.BurnHelper.CanWriteMedia(this.recorders[cmbDrives.SelectedIndex]))
					{
						global::System.Windows.Forms.MessageBox.Show("Recorder doesn\'t support media type or the media doesn\'t supports writing.");
						return;
					}

					// With no speed selected, 0 is passed on. The cast unboxes the selected item,
					// so it holds only while the speed list is bound to int values.
					int speed = 0;
					if (cmbSpeedWriting.SelectedIndex >= 0)
					{
						speed = (int)cmbSpeedWriting.SelectedItem;
					}

					tortaRener.WriteSpeed = speed;

					if (Imapi.v2.TortaRener.BurnHelper.IsMediaBlank(this.recorders[cmbDrives.SelectedIndex]))
					{
						// Controls are locked before RunWorkerAsync so no second click or setting
						// change reaches the burner while it writes; RunWorkerCompleted unlocks
						// them.
						EnableControls(false);
						bgwBurn.RunWorkerAsync(txtIsoPath.Text);
					}
					else
					{
						global::System.Windows.Forms.MessageBox.Show("The media is not blank!");
					}
				}
				catch (Imapi.v2.TortaRener.BurnException ex)
				{
					global::System.Windows.Forms.MessageBox.Show(ex.Message, "BurnException");
				}
				catch (global::System.IO.IOException ex)
				{
					global::System.Windows.Forms.MessageBox.Show(ex.Message, "IOException");
				}
			}
		}

		/// <summary>
		/// Runs when the burner reports a cancel. The string "requestCancel" is the marker
		/// bgwBurn_ProgressChanged looks for; the 100 is passed along, but that branch does not
		/// touch the progress bar.
		/// </summary>
		public void tortaRener_CancellingWrite(object sender, EventArgs e)
		{
			this.bgwBurn.ReportProgress(100, "requestCancel");
		}

		/// <summary>
		/// This and the four stage handlers below all do the same thing: while Write runs they pass
		/// the percent and the event args to ReportProgress, which delivers them to
		/// bgwBurn_ProgressChanged on the thread that started the worker. ReportProgress needs
		/// WorkerReportsProgress, which InitializeComponent turns on.
		/// </summary>
		public void tortaRener_Finalization(object sender, Imapi.v2.TortaRener.WriteEventArgs e)
		{
			this.bgwBurn.ReportProgress(e.WriteEngine.PercentProgress, e);
		}

		public void tortaRener_InitializingHardware(object sender, Imapi.v2.TortaRener.WriteEventArgs e)
		{
			this.bgwBurn.ReportProgress(e.WriteEngine.PercentProgress, e);
		}

		public void tortaRener_ValidatingMedia(object sender, Imapi.v2.TortaRener.WriteEventArgs e)
		{
			this.bgwBurn.ReportProgress(e.WriteEngine.PercentProgress, e);
		}

		public void tortaRener_Calibrating(object sender, Imapi.v2.TortaRener.WriteEventArgs e)
		{
			this.bgwBurn.ReportProgress(e.WriteEngine.PercentProgress, e);
		}

		public void tortaRener_Writing(object sender, Imapi.v2.TortaRener.WriteEventArgs e)
		{
			this.bgwBurn.ReportProgress(e.WriteEngine.PercentProgress, e);
		}

		/// <summary>
		/// One switch for a burn's locked state: false disables every input and enables only
		/// Cancel, and true reverses it. btnCancel starts disabled in InitializeComponent, so
		/// Cancel is usable only between the two calls.
		/// </summary>
		private void EnableControls(bool enabled)
		{
			cmbDrives.Enabled = enabled;
			cmbSpeedWriting.Enabled = enabled;
			chkClose.Enabled = enabled;
			chkEject.Enabled = enabled;
			btnBrowseIso.Enabled = enabled;
			btnWrite.Enabled = enabled;
			btnCancel.Enabled = !enabled;
		}

		/// <summary>
		/// Runs on a worker thread. Write blocks until the burn ends, and progress reaches the UI
		/// only through the stage handlers above. Both caught exception types show their message and
		/// end DoWork cancelled, so RunWorkerCompleted gets Cancelled in those cases.
		/// </summary>
		private void bgwBurn_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				// Reset before Write so the first writing-data event of this burn adds its log
				// entry.
				this.bStartedWrite = false;
				tortaRener.AttachIsoFile((string)e.Argument);
				tortaRener.Write();
			}
			catch (Imapi.v2.TortaRener.BurnException ex)
			{
				this.bgwBurn.CancelAsync();
				global::System.Windows.Forms.MessageBox.Show(ex.Message);
				e.Cancel = true;
			}
			catch (global::System.IO.IOException ex)
			{
				global::System.Windows.Forms.MessageBox.Show(ex.Message);
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Runs on the UI thread for every ReportProgress call. UserState is either the string
		/// marker from the cancel handler or a WriteEventArgs, and the string test must come first
		/// because the cast below only fits the second.
		/// </summary>
		private void bgwBurn_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState.ToString() == "requestCancel")
			{
				// New entries go in at index 0 so the newest is on top; this entry uses the short
				// time form, the others the long one.
				this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToShortTimeString(), "Cancelling write..."));
			}
			else
			{
				var args = (Imapi.v2.TortaRener.WriteEventArgs)e.UserState;
				// Each listed stage adds one timestamped line. Stages not listed, and writing-data
				// events after the first, add no line but still update the figures below.
				switch (args.Action)
				{
					case Imapi.v2.TortaRener.Enums.IMAPI_DATA_WRITE_ACTION.IMAPI_FORMAT_FINALIZATION:
						this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToLongTimeString(), "Finalization..."));
						break;
					case Imapi.v2.TortaRener.Enums.IMAPI_DATA_WRITE_ACTION.IMAPI_FORMAT_FULL_FORMAT:
						this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToLongTimeString(), "Formatting media..."));
						break;
					case Imapi.v2.TortaRener.Enums.IMAPI_DATA_WRITE_ACTION.IMAPI_FORMAT_INITIALIZING_HARDWARE:
						this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToLongTimeString(), "Init. hardware..."));
						break;
					case Imapi.v2.TortaRener.Enums.IMAPI_DATA_WRITE_ACTION.IMAPI_FORMAT_OPTIMIZING_LASER:
						this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToLongTimeString(), "Optimizing laser..."));
						break;
					case Imapi.v2.TortaRener.Enums.IMAPI_DATA_WRITE_ACTION.IMAPI_FORMAT_VALIDATING_MEDIA:
						this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToLongTimeString(), "Validating media..."));
						break;
					case Imapi.v2.TortaRener.Enums.IMAPI_DATA_WRITE_ACTION.IMAPI_FORMAT_WRITING_DATA:
						if (!this.bStartedWrite)
						{
							this.lstEvents.Items.Insert(0, string.Format("{0} - {1}", DateTime.Now.ToLongTimeString(), "Writing media..."));
							this.bStartedWrite = true;
						}
						break;
				}

				// ProgressBar.Value must lie between Minimum and Maximum, 0 and 100 by default, or
				// it throws ArgumentOutOfRangeException.
				prgWriting.Value = e.ProgressPercentage;
				lblSectorsCount2.Text = args.WriteEngine.SectorCount.ToString();
				lblLastReadLba2.Text = args.WriteEngine.LastReadLba.ToString();
				lblLastWrittenLba2.Text = args.WriteEngine.LastWrittenLba.ToString();
				// Times are counts of seconds turned into a TimeSpan: 125 shows as 00:02:05, and
				// 3725 as 01:02:05.
				lblTotal2.Text = TimeSpan.FromSeconds(Convert.ToDouble(args.TotalTime)).ToString();
				lblRemaining2.Text = TimeSpan.FromSeconds(Convert.ToDouble(args.RemainingTime)).ToString();

			}
		}

		/// <summary>
		/// Runs on the UI thread whenever DoWork returns, and unlocks the controls so another burn
		/// can start. The message box is modal, so the log entry is added only after it is closed.
		/// A burn that ended in an error, caught or not, is logged as failed.
		/// </summary>
		private void bgwBurn_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			EnableControls(true);
			if (e.Error != null || e.Cancelled)
			{
				// DoWork has shown the message of the errors it caught
				if (e.Error != null) MessageBox.Show(e.Error.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				lstEvents.Items.Insert(0, string.Format("{0} - Burn failed.", DateTime.Now.ToLongTimeString()));
				return;
			}
			MessageBox.Show("Burn complete.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
			lstEvents.Items.Insert(0, string.Format("{0} - Burn complete.", DateTime.Now.ToLongTimeString()));
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			try
			{
				// Asks the burner to stop the current write; the log line for it comes back
				// through the CancellingWrite event, not from here.
				tortaRener.CancelWrite();
			}
			catch (Imapi.v2.TortaRener.BurnException ex)
			{
				MessageBox.Show(ex.Message, "Cancel Error");
			}
		}

		private void LinkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Process.Start with a web address hands it to the default handler for that scheme,
			// normally the browser. LinkLabel4 opens the same address.
			System.Diagnostics.Process.Start("http://www.disctool.example");
		}

		private void LinkLabel4_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.disctool.example");
		}

		private void LinkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Same approach as the handlers above, with a different address.
			System.Diagnostics.Process.Start("http://www.freestudio.example");
		}

		#region Protected Methods

		/// <summary>
		/// base.Dispose sits in finally so the form's own cleanup runs even when disposing the
		/// container throws.
		/// </summary>
		[DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && components != null)
				{
					components.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}

		}

		#endregion

		#region Designer

		/// <summary>
		/// Creates every control, sets its position, text and start state, and adds it to the form,
		/// with layout suspended until all are added. Assigning each control property here runs its
		/// setter, which attaches the click, selection and worker handlers. Other code relies on
		/// these settings: bgwBurn reports progress, btnCancel starts disabled, both check boxes
		/// start checked, txtIsoPath is read-only, and both combo boxes are drop-down lists, so a
		/// value can only be picked from the bound items.
		/// </summary>
		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(FormTest));
			this.btnCancel = new global::System.Windows.Forms.Button();
			this.lblRemaining2 = new global::System.Windows.Forms.Label();
			this.lblTotal2 = new global::System.Windows.Forms.Label();
			this.lblLastReadLba2 = new global::System.Windows.Forms.Label();
			this.lblLastWrittenLba2 = new global::System.Windows.Forms.Label();
			this.lblSectorsCount2 = new global::System.Windows.Forms.Label();
			this.lblRemaining = new global::System.Windows.Forms.Label();
			this.lblTotal = new global::System.Windows.Forms.Label();
			this.lblLastReadLba = new global::System.Windows.Forms.Label();
			this.lblLastWrittenLba = new global::System.Windows.Forms.Label();
			this.lblinfo = new global::System.Windows.Forms.Label();
			this.lblSectorsCount = new global::System.Windows.Forms.Label();
			this.prgWriting = new global::System.Windows.Forms.ProgressBar();
			this.lblEvents = new global::System.Windows.Forms.Label();
			this.btnWrite = new global::System.Windows.Forms.Button();
			this.chkEject = new global::System.Windows.Forms.CheckBox();
			this.chkClose = new global::System.Windows.Forms.CheckBox();
			this.lstEvents = new global::System.Windows.Forms.ListBox();
			this.cmbSpeedWriting = new global::System.Windows.Forms.ComboBox();
			this.lblSpeedWriting = new global::System.Windows.Forms.Label();
			this.btnBrowseIso = new global::System.Windows.Forms.Button();
			this.txtIsoPath = new global::System.Windows.Forms.TextBox();
			this.lblIso = new global::System.Windows.Forms.Label();
			this.cmbDrives = new global::System.Windows.Forms.ComboBox();
			this.lblDrives = new global::System.Windows.Forms.Label();
			this.bgwBurn = new global::System.ComponentModel.BackgroundWorker();
			this.LinkLabel1 = new global::System.Windows.Forms.LinkLabel();
			this.LinkLabel2 = new global::System.Windows.Forms.LinkLabel();
			this.Panel1 = new global::System.Windows.Forms.Panel();
			this.Label1 = new global::System.Windows.Forms.Label();
			this.PictureBox1 = new global::System.Windows.Forms.PictureBox();
			this.LinkLabel4 = new global::System.Windows.Forms.LinkLabel();
			this.Panel1.SuspendLayout();
			((global::System.ComponentModel.ISupportInitialize)this.PictureBox1).BeginInit();
			this.SuspendLayout();
			//
			// btnCancel
			//
			this.btnCancel.Enabled = false;
			this.btnCancel.Location = new global::System.Drawing.Point(336, 297);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new global::System.Drawing.Size(71, 23);
			this.btnCancel.TabIndex = 53;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			//
			// lblRemaining2
			//
			this.lblRemaining2.AutoSize = true;
			this.lblRemaining2.Location = new global::System.Drawing.Point(298, 256);
			this.lblRemaining2.Name = "lblRemaining2";
			this.lblRemaining2.Size = new global::System.Drawing.Size(34, 13);
			this.lblRemaining2.TabIndex = 52;
			this.lblRemaining2.Text = "00:00";
			//
			// lblTotal2
			//
			this.lblTotal2.AutoSize = true;
			this.lblTotal2.Location = new global::System.Drawing.Point(298, 241);
			this.lblTotal2.Name = "lblTotal2";
			this.lblTotal2.Size = new global::System.Drawing.Size(34, 13);
			this.lblTotal2.TabIndex = 51;
			this.lblTotal2.Text = "00:00";
			//
			// lblLastReadLba2
			//
			this.lblLastReadLba2.AutoSize = true;
			this.lblLastReadLba2.Location = new global::System.Drawing.Point(101, 256);
			this.lblLastReadLba2.Name = "lblLastReadLba2";
			this.lblLastReadLba2.Size = new global::System.Drawing.Size(43, 13);
			this.lblLastReadLba2.TabIndex = 50;
			this.lblLastReadLba2.Text = "000000";
			//
			// lblLastWrittenLba2
			//
			this.lblLastWrittenLba2.AutoSize = true;
			this.lblLastWrittenLba2.Location = new global::System.Drawing.Point(101, 271);
			this.lblLastWrittenLba2.Name = "lblLastWrittenLba2";
			this.lblLastWrittenLba2.Size = new global::System.Drawing.Size(43, 13);
			this.lblLastWrittenLba2.TabIndex = 49;
			this.lblLastWrittenLba2.Text = "000000";
			//
			// lblSectorsCount2
			//
			this.lblSectorsCount2.AutoSize = true;
			this.lblSectorsCount2.Location = new global::System.Drawing.Point(101, 241);
			this.lblSectorsCount2.Name = "lblSectorsCount2";
			this.lblSectorsCount2.Size = new global::System.Drawing.Size(43, 13);
			this.lblSectorsCount2.TabIndex = 48;
			this.lblSectorsCount2.Text = "000000";
			//
			// lblRemaining
			//
			this.lblRemaining.AutoSize = true;
			this.lblRemaining.Location = new global::System.Drawing.Point(191, 256);
			this.lblRemaining.Name = "lblRemaining";
			this.lblRemaining.Size = new global::System.Drawing.Size(82, 13);
			this.lblRemaining.TabIndex = 47;
			this.lblRemaining.Text = "Remaining time:";
			//
			// lblTotal
			//
			this.lblTotal.AutoSize = true;
			this.lblTotal.Location = new global::System.Drawing.Point(191, 241);
			this.lblTotal.Name = "lblTotal";
			this.lblTotal.Size = new global::System.Drawing.Size(101, 13);
			this.lblTotal.TabIndex = 46;
			this.lblTotal.Text = "Estimated total time:";
			//
			// lblLastReadLba
			//
			this.lblLastReadLba.AutoSize = true;
			this.lblLastReadLba.Location = new global::System.Drawing.Point(12, 256);
			this.lblLastReadLba.Name = "lblLastReadLba";
			this.lblLastReadLba.Size = new global::System.Drawing.Size(77, 13);
			this.lblLastReadLba.TabIndex = 45;
			this.lblLastReadLba.Text = "Last read LBA:";
			//
			// lblLastWrittenLba
			//
			this.lblLastWrittenLba.AutoSize = true;
			this.lblLastWrittenLba.Location = new global::System.Drawing.Point(12, 271);
			this.lblLastWrittenLba.Name = "lblLastWrittenLba";
			this.lblLastWrittenLba.Size = new global::System.Drawing.Size(87, 13);
			this.lblLastWrittenLba.TabIndex = 44;
			this.lblLastWrittenLba.Text = "Last written LBA:";
			//
			// lblinfo
			//
			this.lblinfo.AutoSize = true;
			this.lblinfo.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, (byte)0);
			this.lblinfo.Location = new global::System.Drawing.Point(12, 228);
			this.lblinfo.Name = "lblinfo";
			this.lblinfo.Size = new global::System.Drawing.Size(39, 13);
			this.lblinfo.TabIndex = 43;
			this.lblinfo.Text = "Infos:";
			//
			// lblSectorsCount
			//
			this.lblSectorsCount.AutoSize = true;
			this.lblSectorsCount.Location = new global::System.Drawing.Point(12, 241);
			this.lblSectorsCount.Name = "lblSectorsCount";
			this.lblSectorsCount.Size = new global::System.Drawing.Size(83, 13);
			this.lblSectorsCount.TabIndex = 42;
			this.lblSectorsCount.Text = "Sectors to write:";
			//
			// prgWriting
			//
			this.prgWriting.Location = new global::System.Drawing.Point(12, 427);
			this.prgWriting.Name = "prgWriting";
			this.prgWriting.Size = new global::System.Drawing.Size(395, 23);
			this.prgWriting.TabIndex = 41;
			//
			// lblEvents
			//
			this.lblEvents.AutoSize = true;
			this.lblEvents.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, (byte)0);
			this.lblEvents.Location = new global::System.Drawing.Point(12, 310);
			this.lblEvents.Name = "lblEvents";
			this.lblEvents.Size = new global::System.Drawing.Size(46, 13);
			this.lblEvents.TabIndex = 40;
			this.lblEvents.Text = "Events";
			//
			// btnWrite
			//
			this.btnWrite.Cursor = global::System.Windows.Forms.Cursors.Hand;
			this.btnWrite.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Bold, global::System.Drawing.GraphicsUnit.Point, (byte)0);
			this.btnWrite.Image = (global::System.Drawing.Image)resources.GetObject("btnWrite.Image");
			this.btnWrite.ImageAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
			this.btnWrite.Location = new global::System.Drawing.Point(305, 172);
			this.btnWrite.Name = "btnWrite";
			this.btnWrite.Size = new global::System.Drawing.Size(102, 33);
			this.btnWrite.TabIndex = 39;
			this.btnWrite.Text = "  Burn ISO";
			this.btnWrite.UseVisualStyleBackColor = true;
			//
			// chkEject
			//
			this.chkEject.AutoSize = true;
			this.chkEject.Checked = true;
			this.chkEject.CheckState = global::System.Windows.Forms.CheckState.Checked;
			this.chkEject.Location = new global::System.Drawing.Point(114, 181);
			this.chkEject.Name = "chkEject";
			this.chkEject.Size = new global::System.Drawing.Size(118, 17);
			this.chkEject.TabIndex = 38;
			this.chkEject.Text = "Eject when finished";
			this.chkEject.UseVisualStyleBackColor = true;
			//
			// chkClose
			//
			this.chkClose.AutoSize = true;
			this.chkClose.Checked = true;
			this.chkClose.CheckState = global::System.Windows.Forms.CheckState.Checked;
			this.chkClose.Location = new global::System.Drawing.Point(15, 181);
			this.chkClose.Name = "chkClose";
			this.chkClose.Size = new global::System.Drawing.Size(83, 17);
			this.chkClose.TabIndex = 37;
			this.chkClose.Text = "Close media";
			this.chkClose.UseVisualStyleBackColor = true;
			//
			// lstEvents
			//
			this.lstEvents.FormattingEnabled = true;
			this.lstEvents.Location = new global::System.Drawing.Point(12, 326);
			this.lstEvents.Name = "lstEvents";
			this.lstEvents.Size = new global::System.Drawing.Size(395, 95);
			this.lstEvents.TabIndex = 36;
			//
			// cmbSpeedWriting
			//
			this.cmbSpeedWriting.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbSpeedWriting.FormattingEnabled = true;
			this.cmbSpeedWriting.Location = new global::System.Drawing.Point(286, 93);
			this.cmbSpeedWriting.Name = "cmbSpeedWriting";
			this.cmbSpeedWriting.Size = new global::System.Drawing.Size(121, 21);
			this.cmbSpeedWriting.TabIndex = 35;
			//
			// lblSpeedWriting
			//
			this.lblSpeedWriting.AutoSize = true;
			this.lblSpeedWriting.Location = new global::System.Drawing.Point(283, 77);
			this.lblSpeedWriting.Name = "lblSpeedWriting";
			this.lblSpeedWriting.Size = new global::System.Drawing.Size(103, 13);
			this.lblSpeedWriting.TabIndex = 34;
			this.lblSpeedWriting.Text = "Speed writing (Kb/s)";
			//
			// btnBrowseIso
			//
			this.btnBrowseIso.Image = (global::System.Drawing.Image)resources.GetObject("btnBrowseIso.Image");
			this.btnBrowseIso.Location = new global::System.Drawing.Point(379, 144);
			this.btnBrowseIso.Name = "btnBrowseIso";
			this.btnBrowseIso.Size = new global::System.Drawing.Size(28, 23);
			this.btnBrowseIso.TabIndex = 33;
			this.btnBrowseIso.Text = "...";
			this.btnBrowseIso.UseVisualStyleBackColor = true;
			//
			// txtIsoPath
			//
			this.txtIsoPath.BackColor = global::System.Drawing.SystemColors.Window;
			this.txtIsoPath.Location = new global::System.Drawing.Point(12, 146);
			this.txtIsoPath.Name = "txtIsoPath";
			this.txtIsoPath.ReadOnly = true;
			this.txtIsoPath.Size = new global::System.Drawing.Size(361, 20);
			this.txtIsoPath.TabIndex = 32;
			//
			// lblIso
			//
			this.lblIso.AutoSize = true;
			this.lblIso.Location = new global::System.Drawing.Point(12, 130);
			this.lblIso.Name = "lblIso";
			this.lblIso.Size = new global::System.Drawing.Size(141, 13);
			this.lblIso.TabIndex = 31;
			this.lblIso.Text = "Select ISO image file to burn";
			//
			// cmbDrives
			//
			this.cmbDrives.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbDrives.FormattingEnabled = true;
			this.cmbDrives.Location = new global::System.Drawing.Point(12, 93);
			this.cmbDrives.Name = "cmbDrives";
			this.cmbDrives.Size = new global::System.Drawing.Size(240, 21);
			this.cmbDrives.TabIndex = 30;
			//
			// lblDrives
			//
			this.lblDrives.AutoSize = true;
			this.lblDrives.Location = new global::System.Drawing.Point(12, 77);
			this.lblDrives.Name = "lblDrives";
			this.lblDrives.Size = new global::System.Drawing.Size(37, 13);
			this.lblDrives.TabIndex = 29;
			this.lblDrives.Text = "Drives";
			//
			// bgwBurn
			//
			this.bgwBurn.WorkerReportsProgress = true;
			this.bgwBurn.WorkerSupportsCancellation = true;
			//
			// LinkLabel1
			//
			this.LinkLabel1.AutoSize = true;
			this.LinkLabel1.Font = new global::System.Drawing.Font("Microsoft Sans Serif", 8.25F, global::System.Drawing.FontStyle.Regular, global::System.Drawing.GraphicsUnit.Point, (byte)0);
			this.LinkLabel1.LinkColor = global::System.Drawing.Color.Gold;
			this.LinkLabel1.Location = new global::System.Drawing.Point(310, 18);
			this.LinkLabel1.Name = "LinkLabel1";
			this.LinkLabel1.Size = new global::System.Drawing.Size(96, 13);
			this.LinkLabel1.TabIndex = 54;
			this.LinkLabel1.TabStop = true;
			this.LinkLabel1.Text = "Check for Updates";
			//
			// LinkLabel2
			//
			this.LinkLabel2.AutoSize = true;
			this.LinkLabel2.LinkColor = global::System.Drawing.Color.OrangeRed;
			this.LinkLabel2.Location = new global::System.Drawing.Point(12, 464);
			this.LinkLabel2.Name = "LinkLabel2";
			this.LinkLabel2.Size = new global::System.Drawing.Size(151, 13);
			this.LinkLabel2.TabIndex = 55;
			this.LinkLabel2.TabStop = true;
			this.LinkLabel2.Text = "Download Free Burning Studio";
			//
			// Panel1
			//
			this.Panel1.BackColor = global::System.Drawing.Color.SteelBlue;
			this.Panel1.Controls.Add(this.Label1);
			this.Panel1.Controls.Add(this.LinkLabel1);
			this.Panel1.Controls.Add(this.PictureBox1);
			this.Panel1.Location = new global::System.Drawing.Point(1, 1);
			this.Panel1.Name = "Panel1";
			this.Panel1.Size = new global::System.Drawing.Size(417, 65);
			this.Panel1.TabIndex = 56;
			//
			// Label1
			//
			this.Label1.AutoSize = true;
			this.Label1.ForeColor = global::System.Drawing.SystemColors.HighlightText;
			this.Label1.Location = new global::System.Drawing.Point(366, 43);
			this.Label1.Name = "Label1";
			this.Label1.Size = new global::System.Drawing.Size(40, 13);
			this.Label1.TabIndex = 1;
			this.Label1.Text = "v.2.0.0";
			//
			// PictureBox1
			//
			this.PictureBox1.Image = (global::System.Drawing.Image)resources.GetObject("PictureBox1.Image");
			this.PictureBox1.Location = new global::System.Drawing.Point(7, 3);
			this.PictureBox1.Name = "PictureBox1";
			this.PictureBox1.Size = new global::System.Drawing.Size(217, 67);
			this.PictureBox1.TabIndex = 0;
			this.PictureBox1.TabStop = false;
			//
			// LinkLabel4
			//
			this.LinkLabel4.AutoSize = true;
			this.LinkLabel4.LinkColor = global::System.Drawing.Color.SteelBlue;
			this.LinkLabel4.Location = new global::System.Drawing.Point(321, 464);
			this.LinkLabel4.Name = "LinkLabel4";
			this.LinkLabel4.Size = new global::System.Drawing.Size(86, 13);
			this.LinkLabel4.TabIndex = 57;
			this.LinkLabel4.TabStop = true;
			this.LinkLabel4.Text = "www.disctool.example";
			//
			// FormTest
			//
			this.AutoScaleDimensions = new global::System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new global::System.Drawing.Size(419, 486);
			this.Controls.Add(this.LinkLabel4);
			this.Controls.Add(this.Panel1);
			this.Controls.Add(this.LinkLabel2);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblRemaining2);
			this.Controls.Add(this.lblTotal2);
			this.Controls.Add(this.lblLastReadLba2);
			this.Controls.Add(this.lblLastWrittenLba2);
			this.Controls.Add(this.lblSectorsCount2);
			this.Controls.Add(this.lblRemaining);
			this.Controls.Add(this.lblTotal);
			this.Controls.Add(this.lblLastReadLba);
			this.Controls.Add(this.lblLastWrittenLba);
			this.Controls.Add(this.lblinfo);
			this.Controls.Add(this.lblSectorsCount);
			this.Controls.Add(this.prgWriting);
			this.Controls.Add(this.lblEvents);
			this.Controls.Add(this.btnWrite);
			this.Controls.Add(this.chkEject);
			this.Controls.Add(this.chkClose);
			this.Controls.Add(this.lstEvents);
			this.Controls.Add(this.cmbSpeedWriting);
			this.Controls.Add(this.lblSpeedWriting);
			this.Controls.Add(this.btnBrowseIso);
			this.Controls.Add(this.txtIsoPath);
			this.Controls.Add(this.lblIso);
			this.Controls.Add(this.cmbDrives);
			this.Controls.Add(this.lblDrives);
			this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = (global::System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.Name = "FormTest";
			this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "  disctool.example";
			this.Panel1.ResumeLayout(false);
			this.Panel1.PerformLayout();
			((global::System.ComponentModel.ISupportInitialize)this.PictureBox1).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		#region Components

		/// <summary>
		/// Each control is held in a backing field behind a property. Setters for controls with
		/// handled events detach the handler from the old control and attach it to the new one, so
		/// replacing a control moves its handlers with it; the other setters only store the value.
		/// </summary>
		private global::System.Windows.Forms.Button _btnCancel;

		private global::System.Windows.Forms.Button btnCancel
		{
			get
			{
				return _btnCancel;
			}

			// Synchronized makes the setter lock on the form instance, so two assignments cannot
			// interleave their detach and attach steps.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler eventHandler = btnCancel_Click;
				if (_btnCancel != null)
				{
					_btnCancel.Click -= eventHandler;
				}

				_btnCancel = value;
				if (_btnCancel != null)
				{
					_btnCancel.Click += eventHandler;
				}
			}
		}

		private global::System.Windows.Forms.Label _lblRemaining2;

		private global::System.Windows.Forms.Label lblRemaining2
		{
			get
			{
				return _lblRemaining2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblRemaining2 = value;
			}
		}

		private global::System.Windows.Forms.Label _lblTotal2;

		private global::System.Windows.Forms.Label lblTotal2
		{
			get
			{
				return _lblTotal2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblTotal2 = value;
			}
		}

		private global::System.Windows.Forms.Label _lblLastReadLba2;

		private global::System.Windows.Forms.Label lblLastReadLba2
		{
			get
			{
				return _lblLastReadLba2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblLastReadLba2 = value;
			}
		}

		private global::System.Windows.Forms.Label _lblLastWrittenLba2;

		private global::System.Windows.Forms.Label lblLastWrittenLba2
		{
			get
			{
				return _lblLastWrittenLba2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblLastWrittenLba2 = value;
			}
		}

		private global::System.Windows.Forms.Label _lblSectorsCount2;

		private global::System.Windows.Forms.Label lblSectorsCount2
		{
			get
			{
				return _lblSectorsCount2;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblSectorsCount2 = value;
			}
		}

		private global::System.Windows.Forms.Label _lblRemaining;

		private global::System.Windows.Forms.Label lblRemaining
		{
			get
			{
				return _lblRemaining;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblRemaining = value;
			}
		}

		private global::System.Windows.Forms.Label _lblTotal;

		private global::System.Windows.Forms.Label lblTotal
		{
			get
			{
				return _lblTotal;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblTotal = value;
			}
		}

		private global::System.Windows.Forms.Label _lblLastReadLba;

		private global::System.Windows.Forms.Label lblLastReadLba
		{
			get
			{
				return _lblLastReadLba;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblLastReadLba = value;
			}
		}

		private global::System.Windows.Forms.Label _lblLastWrittenLba;

		private global::System.Windows.Forms.Label lblLastWrittenLba
		{
			get
			{
				return _lblLastWrittenLba;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblLastWrittenLba = value;
			}
		}

		private global::System.Windows.Forms.Label _lblinfo;

		private global::System.Windows.Forms.Label lblinfo
		{
			get
			{
				return _lblinfo;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblinfo = value;
			}
		}

		private global::System.Windows.Forms.Label _lblSectorsCount;

		private global::System.Windows.Forms.Label lblSectorsCount
		{
			get
			{
				return _lblSectorsCount;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblSectorsCount = value;
			}
		}

		private global::System.Windows.Forms.ProgressBar _prgWriting;

		private global::System.Windows.Forms.ProgressBar prgWriting
		{
			get
			{
				return _prgWriting;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_prgWriting = value;
			}
		}

		private global::System.Windows.Forms.Label _lblEvents;

		private global::System.Windows.Forms.Label lblEvents
		{
			get
			{
				return _lblEvents;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblEvents = value;
			}
		}

		private global::System.Windows.Forms.Button _btnWrite;

		private global::System.Windows.Forms.Button btnWrite
		{
			get
			{
				return _btnWrite;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler eventHandler = btnWrite_Click;
				if (_btnWrite != null)
				{
					_btnWrite.Click -= eventHandler;
				}

				_btnWrite = value;
				if (_btnWrite != null)
				{
					_btnWrite.Click += eventHandler;
				}
			}
		}

		private global::System.Windows.Forms.CheckBox _chkEject;

		private global::System.Windows.Forms.CheckBox chkEject
		{
			get
			{
				return _chkEject;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_chkEject = value;
			}
		}

		private global::System.Windows.Forms.CheckBox _chkClose;

		private global::System.Windows.Forms.CheckBox chkClose
		{
			get
			{
				return _chkClose;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_chkClose = value;
			}
		}

		private global::System.Windows.Forms.ListBox _lstEvents;

		private global::System.Windows.Forms.ListBox lstEvents
		{
			get
			{
				return _lstEvents;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lstEvents = value;
			}
		}

		private global::System.Windows.Forms.ComboBox _cmbSpeedWriting;

		private global::System.Windows.Forms.ComboBox cmbSpeedWriting
		{
			get
			{
				return _cmbSpeedWriting;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_cmbSpeedWriting = value;
			}
		}

		private global::System.Windows.Forms.Label _lblSpeedWriting;

		private global::System.Windows.Forms.Label lblSpeedWriting
		{
			get
			{
				return _lblSpeedWriting;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblSpeedWriting = value;
			}
		}

		private global::System.Windows.Forms.Button _btnBrowseIso;

		private global::System.Windows.Forms.Button btnBrowseIso
		{
			get
			{
				return _btnBrowseIso;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler eventHandler = btnBrowseIso_Click;
				if (_btnBrowseIso != null)
				{
					_btnBrowseIso.Click -= eventHandler;
				}

				_btnBrowseIso = value;
				if (_btnBrowseIso != null)
				{
					_btnBrowseIso.Click += eventHandler;
				}
			}
		}

		private global::System.Windows.Forms.TextBox _txtIsoPath;

		private global::System.Windows.Forms.TextBox txtIsoPath
		{
			get
			{
				return _txtIsoPath;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_txtIsoPath = value;
			}
		}

		private global::System.Windows.Forms.Label _lblIso;

		private global::System.Windows.Forms.Label lblIso
		{
			get
			{
				return _lblIso;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblIso = value;
			}
		}

		private global::System.Windows.Forms.ComboBox _cmbDrives;

		private global::System.Windows.Forms.ComboBox cmbDrives
		{
			get
			{
				return _cmbDrives;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler eventHandler = cmbDrives_SelectedIndexChanged;
				if (_cmbDrives != null)
				{
					_cmbDrives.SelectedIndexChanged -= eventHandler;
				}

				_cmbDrives = value;
				if (_cmbDrives != null)
				{
					_cmbDrives.SelectedIndexChanged += eventHandler;
				}
			}
		}

		private global::System.Windows.Forms.Label _lblDrives;

		private global::System.Windows.Forms.Label lblDrives
		{
			get
			{
				return _lblDrives;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_lblDrives = value;
			}
		}

		/// <summary>
		/// Dispose checks this container for null before disposing it.
		/// </summary>
		private IContainer components;

		private global::System.ComponentModel.BackgroundWorker _bgwBurn;

		private global::System.ComponentModel.BackgroundWorker bgwBurn
		{
			get
			{
				return _bgwBurn;
			}

			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// All three worker handlers move together: DoWork carries the burn,
				// ProgressChanged the updates and RunWorkerCompleted the unlock.
				DoWorkEventHandler dowork_event = bgwBurn_DoWork;
				ProgressChangedEventHandler progresschange_event = bgwBurn_ProgressChanged;
				RunWorkerCompletedEventHandler runworkercompleted_event = bgwBurn_RunWorkerCompleted;
				if (_bgwBurn != null)
				{
					_bgwBurn.DoWork -= dowork_event;
					_bgwBurn.ProgressChanged -= progresschange_event;
					_bgwBurn.RunWorkerCompleted -= runworkercompleted_event;
				}

				_bgwBurn = value;
				if (_bgwBurn != null)
				{
					_bgwBurn.DoWork += dowork_event;
					_bgwBurn.ProgressChanged += progresschange_event;
					_bgwBurn.RunWorkerCompleted += runworkercompleted_event;
				}
			}
		}
		/// <summary>
		/// Same pattern for the link labels: each setter moves its LinkClicked handler to the new
		/// control.
		/// </summary>
		private global::System.Windows.Forms.LinkLabel _LinkLabel1;

		internal virtual global::System.Windows.Forms.LinkLabel LinkLabel1
		{
			get
			{
				return _LinkLabel1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				LinkLabelLinkClickedEventHandler value1 = LinkLabel1_LinkClicked;
				if (_LinkLabel1 != null)
				{
					_LinkLabel1.LinkClicked -= value1;
				}
				_LinkLabel1 = value;
				if (_LinkLabel1 != null)
				{
					_LinkLabel1.LinkClicked += value1;
				}
			}
		}
		private global::System.Windows.Forms.LinkLabel _LinkLabel2;

		internal virtual global::System.Windows.Forms.LinkLabel LinkLabel2
		{
			get
			{
				return _LinkLabel2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				LinkLabelLinkClickedEventHandler value1 = LinkLabel2_LinkClicked;
				if (_LinkLabel2 != null)
				{
					_LinkLabel2.LinkClicked -= value1;
				}
				_LinkLabel2 = value;
				if (_LinkLabel2 != null)
				{
					_LinkLabel2.LinkClicked += value1;
				}
			}
		}
		private global::System.Windows.Forms.Panel _Panel1;

		internal virtual global::System.Windows.Forms.Panel Panel1
		{
			get
			{
				return _Panel1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Panel1 = value;
			}
		}
		private global::System.Windows.Forms.PictureBox _PictureBox1;

		internal virtual global::System.Windows.Forms.PictureBox PictureBox1
		{
			get
			{
				return _PictureBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_PictureBox1 = value;
			}
		}
		private global::System.Windows.Forms.Label _Label1;

		internal virtual global::System.Windows.Forms.Label Label1
		{
			get
			{
				return _Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label1 = value;
			}
		}
		private global::System.Windows.Forms.LinkLabel _LinkLabel4;

		internal virtual global::System.Windows.Forms.LinkLabel LinkLabel4
		{
			get
			{
				return _LinkLabel4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				LinkLabelLinkClickedEventHandler value1 = LinkLabel4_LinkClicked;
				if (_LinkLabel4 != null)
				{
					_LinkLabel4.LinkClicked -= value1;
				}
				_LinkLabel4 = value;
				if (_LinkLabel4 != null)
				{
					_LinkLabel4.LinkClicked += value1;
				}
			}
		}
		#endregion
	}
}
