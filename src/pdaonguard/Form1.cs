/*
 * Lets the user keep a Windows CE device awake and hold a chosen power state on one device. One
 * toggle button starts or stops a shared timer that resets the system idle timer at an interval
 * picked from a combo box. The other button acquires or releases a native power requirement for
 * the selected device and power state. The handle field records whether a requirement is held.
 * Three in-memory data tables feed the combo boxes, whose ValueMember columns supply the values
 * passed to the native calls, and the finalizer stops the timer and releases any held requirement.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Threading;
using System.Runtime.InteropServices;

namespace PDAOnGuard
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Button btnPDAService;
		private System.Windows.Forms.MenuItem menuItemExit;
		private System.Windows.Forms.Button btnBacklightPower;
		private System.Windows.Forms.ComboBox cmbDevice;
        private System.Windows.Forms.Label lblResetTimeout;
        private System.Windows.Forms.ComboBox cmbIdelResetTimeout;
        private System.Windows.Forms.ComboBox cmbPowerState;
        private System.Windows.Forms.Label lblPowerState;
        private System.Windows.Forms.Label lblDevice;
        private System.Data.DataTable tbl_Devices;
        private System.Data.DataTable tbl_PowerStates;
        private System.Data.DataTable tbl_ResetTimeouts;
		/// <summary>
		/// Static, so one timer is shared by all instances; null means idle resets are off, which
		/// btnPDAService_Click uses to decide whether to start or stop.
		/// </summary>
		private static System.Threading.Timer preventSleepTimer;
		/// <summary>
		/// Handle returned by SetPowerRequirement; IntPtr.Zero means no requirement is held, which
		/// btnBacklightPower_Click uses to choose acquire or release.
		/// </summary>
		private IntPtr handle = IntPtr.Zero;
		
		[DllImport("CoreDll.dll")]
		private static extern void SystemIdleTimerReset();

		[DllImport("CoreDll.dll")]
		private static extern IntPtr SetPowerRequirement(string pvDevice, PowerState DeviceState, Int32 DeviceFlags, IntPtr pvSystemState, Int32 StateFlags);

		[DllImport("CoreDll.dll")]
		private static extern int ReleasePowerRequirement(IntPtr hPowerReq);

		/// <summary>
		/// The numeric values are passed straight to the native call; the power state table offers
		/// only FULL through OFF.
		/// </summary>
		private enum PowerState : int
		{
			PwrDeviceUnspecified  = -1,
			FULL                  = 0,
			LOW                   = 1,
			STANDBY               = 2,
			SLEEP                 = 3,
			OFF                   = 4,
			PwrDeviceMaximum      = 5
		}

		private static void PokeDeviceToKeepAwake(object extra) 
		{
			// Runs on a timer thread; the catch keeps a failing native call from escaping the
			// callback.
			try 
			{
				SystemIdleTimerReset();
			} 
			catch (Exception) 
			{
				// ignored
			}
		}

		private void ChangePowerRequirement() 
		{
			// Both values come from the combo boxes' ValueMember columns: choosing Backlight and
			// Full power passes "BKL1:" and 0.
			handle = SetPowerRequirement((string) cmbDevice.SelectedValue, (PowerState) cmbPowerState.SelectedValue, 0x00000001, IntPtr.Zero, 0);
		}

		private void ReleasePowerRequirement() 
		{
			if(handle != IntPtr.Zero) 
			{
				ReleasePowerRequirement(handle);
				// Zeroing makes a second release do nothing and lets the next button click acquire
				// again.
				handle = IntPtr.Zero; // reset it
			}
		} 

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Create the data tables
			this.tbl_Devices = new DataTable();
			this.tbl_PowerStates = new DataTable();
			this.tbl_ResetTimeouts = new DataTable();

			// Add columns to the tables
			this.tbl_Devices.Columns.Add("Device", typeof(string));
			this.tbl_Devices.Columns.Add("ID", typeof(string));

			this.tbl_PowerStates.Columns.Add("StateId", typeof(int));
			this.tbl_PowerStates.Columns.Add("Name", typeof(string));

			this.tbl_ResetTimeouts.Columns.Add("ValueInMs", typeof(int));
			this.tbl_ResetTimeouts.Columns.Add("IdleTime", typeof(string));

			// Populate the tables
			this.tbl_Devices.Rows.Add(new object[] { "Backlight", "BKL1:" });
			this.tbl_Devices.Rows.Add(new object[] { "COM1", "COM1:" });

			this.tbl_PowerStates.Rows.Add(new object[] { (int) PowerState.FULL, "Full power" });
			this.tbl_PowerStates.Rows.Add(new object[] { (int) PowerState.LOW, "Low power" });
			this.tbl_PowerStates.Rows.Add(new object[] { (int) PowerState.STANDBY, "Standby" });
			this.tbl_PowerStates.Rows.Add(new object[] { (int) PowerState.SLEEP, "Sleep" });
			this.tbl_PowerStates.Rows.Add(new object[] { (int) PowerState.OFF, "Power off" });

			// A DataTable keeps rows in insertion order, so "30 sec." is listed first rather than
			// in sorted position.
			this.tbl_ResetTimeouts.Rows.Add(new object[] { 30000, "30 sec." });
			this.tbl_ResetTimeouts.Rows.Add(new object[] { 10000, "10 sec." });
			this.tbl_ResetTimeouts.Rows.Add(new object[] { 40000, "40 sec." });
			this.tbl_ResetTimeouts.Rows.Add(new object[] { 60000, "1 min." });
			this.tbl_ResetTimeouts.Rows.Add(new object[] { 90000, "1 min. 30 sec." });

			// Assign the datatables to the comboboxes' data source
			this.cmbDevice.DataSource = this.tbl_Devices;
			this.cmbPowerState.DataSource = this.tbl_PowerStates;
			this.cmbIdelResetTimeout.DataSource = this.tbl_ResetTimeouts;

			// Since we have a datatable for data, we can set the combobox's members very easily.
			this.cmbDevice.DisplayMember = "Device";
			// The ValueMember settings decide what SelectedValue returns: the device ID string,
			// the StateId int, and the timeout in milliseconds.
			this.cmbDevice.ValueMember = "ID";

			this.cmbPowerState.DisplayMember = "Name";
			this.cmbPowerState.ValueMember = "StateId";

			this.cmbIdelResetTimeout.DisplayMember = "IdleTime";
			this.cmbIdelResetTimeout.ValueMember = "ValueInMs";

			this.btnBacklightPower.Text = Resources.STR_TXT_AcquireDevicePower;
			this.btnPDAService.Text = Resources.STR_TXT_EnableIdleReset;
		}

		/// <summary>
		/// Runs only at finalization; Dispose below neither stops the timer nor releases the power
		/// requirement.
		/// </summary>
		~MainForm() 
		{
			if (preventSleepTimer != null) 
			{
				preventSleepTimer.Dispose();
			}
			this.ReleasePowerRequirement();
		}


		private void menuItemExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void btnPDAService_Click(object sender, System.EventArgs e)
		{
			if (preventSleepTimer == null) 
			{
				this.btnPDAService.Enabled = false;
				this.btnPDAService.Text = Resources.STR_TXT_DisableIdleReset;
				// A due time of 0 fires the first reset at once, then repeats every selected
				// period, for example 30000 ms. The period is read only here, so a new choice
				// applies after stopping and restarting.
				preventSleepTimer = new System.Threading.Timer(new TimerCallback(PokeDeviceToKeepAwake), null, 0, (int) cmbIdelResetTimeout.SelectedValue); 
				this.btnPDAService.Enabled = true;
			} 
			else
			{
				this.btnPDAService.Enabled = false;
				this.btnPDAService.Text = Resources.STR_TXT_EnableIdleReset;
				// Disposing stops further callbacks, and nulling the field marks the service as
				// off for the next click.
				preventSleepTimer.Dispose();
				preventSleepTimer = null;
				this.btnPDAService.Enabled = true;
			}
		}

		private void btnBacklightPower_Click(object sender, System.EventArgs e)
		{
			if (handle == IntPtr.Zero) 
			{
				this.btnBacklightPower.Enabled = false;
				// Uses the device and state selected at the moment of the click.
				ChangePowerRequirement();
				this.btnBacklightPower.Text = Resources.STR_TXT_RestoreDevicePower;
				this.btnBacklightPower.Enabled = true;
			}
			else 
			{
				this.btnBacklightPower.Enabled = false;
				this.ReleasePowerRequirement();
				this.btnBacklightPower.Text = Resources.STR_TXT_AcquireDevicePower;
				this.btnBacklightPower.Enabled = true;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.btnPDAService = new System.Windows.Forms.Button();
			this.btnBacklightPower = new System.Windows.Forms.Button();
			this.cmbDevice = new System.Windows.Forms.ComboBox();
			this.lblResetTimeout = new System.Windows.Forms.Label();
			this.cmbIdelResetTimeout = new System.Windows.Forms.ComboBox();
			this.cmbPowerState = new System.Windows.Forms.ComboBox();
			this.lblPowerState = new System.Windows.Forms.Label();
			this.lblDevice = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItemExit);
			// 
			// menuItemExit
			// 
			this.menuItemExit.Text = "Exit";
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// btnPDAService
			// 
			this.btnPDAService.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.btnPDAService.Location = new System.Drawing.Point(3, 59);
			this.btnPDAService.Name = "btnPDAService";
			this.btnPDAService.Size = new System.Drawing.Size(234, 22);
			this.btnPDAService.TabIndex = 0;
			this.btnPDAService.Text = "Enable PDA Service";
			this.btnPDAService.Click += new System.EventHandler(this.btnPDAService_Click);
			// 
			// btnBacklightPower
			// 
			this.btnBacklightPower.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.btnBacklightPower.Location = new System.Drawing.Point(3, 154);
			this.btnBacklightPower.Name = "btnBacklightPower";
			this.btnBacklightPower.Size = new System.Drawing.Size(234, 22);
			this.btnBacklightPower.TabIndex = 1;
			this.btnBacklightPower.Text = "Aquire Full power to backlight";
			this.btnBacklightPower.Click += new System.EventHandler(this.btnBacklightPower_Click);
			// 
			// cmbDevice
			// 
			this.cmbDevice.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.cmbDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbDevice.Location = new System.Drawing.Point(96, 128);
			this.cmbDevice.Name = "cmbDevice";
			this.cmbDevice.Size = new System.Drawing.Size(141, 22);
			this.cmbDevice.TabIndex = 2;
			// 
			// lblResetTimeout
			// 
			this.lblResetTimeout.Location = new System.Drawing.Point(3, 35);
			this.lblResetTimeout.Name = "lblResetTimeout";
			this.lblResetTimeout.Size = new System.Drawing.Size(87, 16);
			this.lblResetTimeout.Text = "Reset timeout";
			// 
			// cmbIdelResetTimeout
			// 
			this.cmbIdelResetTimeout.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.cmbIdelResetTimeout.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbIdelResetTimeout.Location = new System.Drawing.Point(96, 33);
			this.cmbIdelResetTimeout.Name = "cmbIdelResetTimeout";
			this.cmbIdelResetTimeout.Size = new System.Drawing.Size(141, 22);
			this.cmbIdelResetTimeout.TabIndex = 4;
			// 
			// cmbPowerState
			// 
			this.cmbPowerState.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
			this.cmbPowerState.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbPowerState.Location = new System.Drawing.Point(96, 102);
			this.cmbPowerState.Name = "cmbPowerState";
			this.cmbPowerState.Size = new System.Drawing.Size(141, 22);
			this.cmbPowerState.TabIndex = 5;
			// 
			// lblPowerState
			// 
			this.lblPowerState.Location = new System.Drawing.Point(3, 105);
			this.lblPowerState.Name = "lblPowerState";
			this.lblPowerState.Size = new System.Drawing.Size(87, 16);
			this.lblPowerState.Text = "Power state";
			// 
			// lblDevice
			// 
			this.lblDevice.Location = new System.Drawing.Point(3, 131);
			this.lblDevice.Name = "lblDevice";
			this.lblDevice.Size = new System.Drawing.Size(87, 16);
			this.lblDevice.Text = "Device";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.lblDevice);
			this.Controls.Add(this.lblPowerState);
			this.Controls.Add(this.cmbPowerState);
			this.Controls.Add(this.cmbIdelResetTimeout);
			this.Controls.Add(this.lblResetTimeout);
			this.Controls.Add(this.cmbDevice);
			this.Controls.Add(this.btnBacklightPower);
			this.Controls.Add(this.btnPDAService);
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "PDAonGuard";
			this.ResumeLayout(false);
		}
		#endregion

	}

	/// <summary>
	/// Entry point that runs MainForm on an MTA thread until the form closes or Application.Exit is
	/// called.
	/// </summary>
	static class Program
	{
		[MTAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
