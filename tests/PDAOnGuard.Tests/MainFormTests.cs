/*
 * Tests MainForm by showing it, setting its named controls, clicking its buttons and checking the
 * button labels and the device calls that result. DeviceLines points descriptor 1 at a temporary
 * file while an action runs, so whatever the device layer writes to stdout can be read back and
 * compared line by line.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PDAOnGuard.Tests
{
	public class MainFormTests
	{
		[DllImport("libc")] private static extern int dup(int fd);
		[DllImport("libc")] private static extern int dup2(int fd, int fd2);
		[DllImport("libc")] private static extern int close(int fd);

		// Runs the action with the process's stdout sent to a file, so that the CoreDll stand-in's lines can be read.
		private static string DeviceLines(Action action)
		{
			string path = Path.GetTempFileName();
			// Keeps a copy of descriptor 1 so the finally block can restore stdout even if the
			// action throws; the copy is then closed so it does not leak.
			int saved = dup(1);
			using (FileStream file = File.OpenWrite(path))
			{
				dup2((int) file.SafeFileHandle.DangerousGetHandle(), 1);
				try
				{
					action();
				}
				finally
				{
					dup2(saved, 1);
					close(saved);
				}
			}
			// Reading happens after the using block has closed the stream, so all written text is
			// in the file.
			string lines = File.ReadAllText(path);
			File.Delete(path);
			return lines;
		}

		private static MainForm ShownForm()
		{
			MainForm form = new MainForm();
			form.Show();
			// Runs pending window messages so the shown form is ready before controls are read.
			Application.DoEvents();
			return form;
		}

		[Fact]
		public void StartFillsTheListsAndLabelsTheButtons()
		{
			using (MainForm form = ShownForm())
			{
				Assert.Equal(5, ((ComboBox) form.Controls["cmbIdelResetTimeout"]).Items.Count);
				Assert.Equal(5, ((ComboBox) form.Controls["cmbPowerState"]).Items.Count);
				Assert.Equal(2, ((ComboBox) form.Controls["cmbDevice"]).Items.Count);
				Assert.Equal("Enable idle reset", form.Controls["btnPDAService"].Text);
				Assert.Equal("Acquire device power", form.Controls["btnBacklightPower"].Text);
			}
		}

		[Fact]
		public void IdleResetCallsTheDeviceAtOnceThenAtTheTimeoutUntilDisabled()
		{
			using (MainForm form = ShownForm())
			{
				Button button = (Button) form.Controls["btnPDAService"];
				((ComboBox) form.Controls["cmbIdelResetTimeout"]).SelectedIndex = 1; // 10 sec.
				// The timeline is a click at 0 s giving one call at once, the 10 s timer firing
				// near 11 s, then a second click and 11 quiet seconds proving no third call.
				string lines = DeviceLines(delegate
				{
					button.PerformClick();
					Thread.Sleep(2000);
					Assert.Equal("Disable idle reset", button.Text);
					Thread.Sleep(9000);
					button.PerformClick();
					Thread.Sleep(11000);
				});
				// The trailing empty element comes from the newline that ends the last line.
				Assert.Equal(new string[] { "CoreDll: SystemIdleTimerReset()", "CoreDll: SystemIdleTimerReset()", "" }, lines.Split('\n'));
				Assert.Equal("Enable idle reset", button.Text);
			}
		}

		[Fact]
		public void PowerButtonHoldsTheChosenStateOnTheChosenDeviceUntilRestored()
		{
			using (MainForm form = ShownForm())
			{
				Button button = (Button) form.Controls["btnBacklightPower"];
				ComboBox states = (ComboBox) form.Controls["cmbPowerState"];
				((ComboBox) form.Controls["cmbDevice"]).SelectedIndex = 1; // COM1
				states.SelectedIndex = 2; // Standby
				states.Text = "Stand"; // typing into the list must not lose the choice
				string held = DeviceLines(button.PerformClick);
				// The captured handle must match the one released below.
				Match request = Regex.Match(held, @"^CoreDll: SetPowerRequirement\(device=COM1:, state=D2\) -> handle (\d+)\n$");
				Assert.True(request.Success, held);
				Assert.Equal("Restore device power", button.Text);
				string released = DeviceLines(button.PerformClick);
				Assert.Equal("CoreDll: ReleasePowerRequirement(handle " + request.Groups[1].Value + ")\n", released);
				Assert.Equal("Acquire device power", button.Text);
			}
		}

		[Fact]
		public void ExitClosesTheWindow()
		{
			// No using block here, since Exit is expected to dispose the form itself.
			MainForm form = ShownForm();
			form.Menu.MenuItems[0].PerformClick();
			Assert.True(form.IsDisposed);
		}
	}
}
