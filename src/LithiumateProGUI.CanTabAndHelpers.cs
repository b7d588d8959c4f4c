using System;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Peak.Can.Basic;

namespace Fenreza
{
	public partial class LithiumateProGUI : Form
	{

		#region User Functions
		private void btnMsgClear_Click(object sender, EventArgs e)
		{
			// The clear button has been clicked, reset the counter and the message queue
			//
			lock (m_LastMsgsList.SyncRoot)
			{
				// Both lists are cleared under the same lock the reading code uses, so they never
				// disagree mid-update.
				m_LastMsgsList.Clear();
				lstMessages.Items.Clear();
			}
		}
		private void btnInfoClear_Click(object sender, EventArgs e)
		{
			// The content of the information list-box will be cleaned.
			//
			lbxInfo.Items.Clear();
		}
		private void btnWrite_Click(object sender, EventArgs e)
		{
			// Sends a CAN message with up to 8 data octets
			//
			TPCANMsg NewMessage;  // A CAN message structure

			NewMessage = new TPCANMsg();
			// The buffer is always 8 bytes. Only the first LEN are filled and the rest stay zero.
			NewMessage.DATA = new byte[8];

			// Configuring the Message...
			//
			NewMessage.ID = Convert.ToUInt32(txtID.Text, 16);						// ID
			NewMessage.LEN = Convert.ToByte(nudLength.Value);						// Data Length Code
			NewMessage.MSGTYPE = chbExtended.Checked ?								// Message Type
				TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD;
			// A remote request carries no data, so the data boxes are not read.
			if (chbRemote.Checked)																// Is a Remote Request?
				NewMessage.MSGTYPE |= TPCANMessageType.PCAN_MESSAGE_RTR;
			else
			{
				// The data boxes are reached from txtData0 in tab order, so txtData0 to txtData7
				// must stay consecutive in it. The i < 7 check stops before a ninth control.
				TextBox From = txtData0;
				// Includes the "Data" values in the CAN message
				//
				for (int i = 0; i < NewMessage.LEN; i++)
				{
					// the data is in hexadecimal base (e.g: FF)
					//
					NewMessage.DATA[i] = Convert.ToByte(From.Text, 16);

					// we set the next From textbox.
					//
					if (i < 7) From = (TextBox)GetNextControl(From, true);
				}
			}
			
			// The message is sent to the configured hardware
			//
			TPCANStatus result = PCANBasic.Write(m_PcanHandle, ref NewMessage);
			if (result == TPCANStatus.PCAN_ERROR_OK)
				IncludeTextMessage("Message was successfully SENT");
			else
				MessageBox.Show(GetFormatedError(result));
		}
		private void btnReset_Click(object sender, EventArgs e)
		{
			// Resets the receive and transmit queues of the PCAN Channel
			//
			TPCANStatus result = PCANBasic.Reset(m_PcanHandle);

			if (result != TPCANStatus.PCAN_ERROR_OK)
				MessageBox.Show(GetFormatedError(result));
			else
				IncludeTextMessage("Receive and transmit queues successfully reset");
		}
		private void btnStatus_Click(object sender, EventArgs e)
		{
			// Gets the current status of the PCAN Channel 
			//
			TPCANStatus result = PCANBasic.GetStatus(m_PcanHandle);
			string Error;

			switch (result)
			{
				case TPCANStatus.PCAN_ERROR_INITIALIZE:
					Error = "PCAN_ERROR_INITIALIZE";
					break;
				case TPCANStatus.PCAN_ERROR_BUSLIGHT:
					Error = "PCAN_ERROR_BUSLIGHT";
					break;
				case TPCANStatus.PCAN_ERROR_BUSHEAVY:
					Error = "PCAN_ERROR_BUSHEAVY";
					break;
				case TPCANStatus.PCAN_ERROR_BUSOFF:
					Error = "PCAN_ERROR_BUSOFF";
					break;
				case TPCANStatus.PCAN_ERROR_OK:
					Error = "PCAN_ERROR_OK";
					break;
				default:
					Error = "See Documentation";
					break;
			}
			// The status enum is formatted as its hex code, so statuses not listed above still
			// show a value.
			IncludeTextMessage(string.Format("Status: {0} ({1:X}h)", Error, result));
		}
		private void canReadTmrTick(object sender, EventArgs e)
		{
			// Checks and Displays the messages of the PCAN Channel 
			//
			ReadMessages();
		}
		private void canDisplayTmrTick(object sender, EventArgs e)
		{
			// Updates the UI with ready messages 
			//
			DisplayMessages();
		}
		private void lstMessages_DoubleClick(object sender, EventArgs e)
		{
			// A double click was done on the messages list-box,
			// so its content will be cleaned.
			//
			btnMsgClear_Click(this, new EventArgs());
		}
		private void lbxInfo_DoubleClick(object sender, EventArgs e)
		{
			// A double click was done on the information list-box,
			// so its content will be cleaned.
			//
			btnInfoClear_Click(this, new EventArgs());
		}
		private void txtID_Leave(object sender, EventArgs e)
		{
			// Add heading zeros to ID if necessary
			//
			int MaxLength = chbExtended.Checked ? 8 : 3;						// Maximum size depending on extended
			uint MaxValue = chbExtended.Checked ? (uint)0x1FFFFFFF : 0x7FF;		// Maximum value depending on extended
			while (txtID.Text.Length != MaxLength)
				txtID.Text = "0" + txtID.Text;

			// If ID is bigger than MaxValue, then
			//
			if (Convert.ToUInt32(txtID.Text, 16) > MaxValue)
				txtID.Text = string.Format("{0:X" + MaxLength.ToString() + "}", MaxValue);
		}
		/// <summary>
		/// Only 0-9, A-F (either case) and backspace get through. Lowercase stays lowercase in the
		/// box, which base-16 conversion accepts.
		/// </summary>
		private void txtID_KeyPress(object sender, KeyPressEventArgs e)
		{
			// It only allow entries of explicit Hex values
			//
			char KeyChar = char.ToUpper(e.KeyChar);

			// Back space is always accepted
			//
			if (KeyChar == 8) return;

			// 0-9 characters are between 48 & 57
			//
			if (KeyChar < 48 || KeyChar > 57)
			{
				// A-F Hex caracters are betwen 65 & 70
				//
				if (KeyChar < 65 || KeyChar > 70)
				{
					// Not valid value found... the key will be ignored
					//
					e.Handled = true;
				}
			}
		}
		private void txtData0_Leave(object sender, EventArgs e)
		{
			// Validation of "Data" controls (TextBoxes)
			//
			if (sender.GetType().Name == "TextBox")
			{
				TextBox Box = (TextBox)sender;
				// Data bytes are always two hex digits, so "F" becomes "0F" and an empty box
				// becomes "00".
				while (Box.Text.Length != 2)
					Box.Text = "0" + Box.Text;
			}
		}
		private void chbShowPeriod_CheckedChanged(object sender, EventArgs e)
		{
			// Disable/Enable "Cycle Time" column of List-View
			//
			lock (m_LastMsgsList.SyncRoot)
			{
				// For each element in the "CAN-Messages" list
				//
				foreach (MessageStatus Msg in m_LastMsgsList)
				{
					// Changed under the lock so the display never sees a half-updated list.
					Msg.ShowingPeriod = chbShowPeriod.Checked;
				}
			}
		}
		private void chbExtended_CheckedChanged(object sender, EventArgs e)
		{
			// Re-Validation of the ID control in case of extended/standard message type
			//
			txtID.MaxLength = chbExtended.Checked ? 8 : 3;
			if (txtID.Text.Length > txtID.MaxLength)
			{
				uint temp = Convert.ToUInt32(txtID.Text, 16);
				// Switching to standard truncates the ID: "000001AB" becomes "1AB", and anything
				// from 0x7FF up becomes "7FF".
				if (temp < 0x7FF)
					txtID.Text = string.Format("{0:X3}", temp);
				else
					txtID.Text = "7FF";
			}
			// Text is now no longer than MaxLength, so the padding loop in txtID_Leave can finish.
			txtID_Leave(this, new EventArgs());
		}
		private void chbRemote_CheckedChanged(object sender, EventArgs e)
		{
			// Set visibility to Data "TextBox" controls
			//
			TextBox Box = txtData0;
			// Walks the same tab-order chain as btnWrite_Click, covering all eight boxes whatever
			// the length.
			for (int i = 0; i < 8; i++)
			{
				Box.Visible = !chbRemote.Checked;
				if (i < 7)
					Box = (TextBox)GetNextControl(Box, true);
			}
		}
		private void chbFilterExt_CheckedChanged(object sender, EventArgs e)
		{
			// 0x7FF is the 11-bit standard CAN ID limit and 0x1FFFFFFF the 29-bit extended one.
			int m_Mask = chbFilterExt.Checked ? 0x1FFFFFFF : 0x7FF;

			// Changes the maximum values for "From" and "To" 
			// ID-Filter controls
			//
			if (nudIdTo.Value > m_Mask)
				nudIdTo.Value = m_Mask;
			// Value is clamped before Maximum is lowered, so Value never exceeds the new Maximum.
			nudIdTo.Maximum = m_Mask;

			if (nudIdFrom.Value > m_Mask)
				nudIdFrom.Value = m_Mask;
			nudIdFrom.Maximum = m_Mask;
		}
		private void rdbTimer_CheckedChanged(object sender, EventArgs e)
		{
			// Set start behaviour depending on the radio button state
			//
			// Stop if necessary
			if (!btnRelease.Enabled) return;
			// Reached only while btnRelease is enabled. Otherwise no reader is started or stopped.
			if (rdbTimer.Checked)
			{
				//Stop the reading Thread (if running)
				//			
				if (m_ReadThread != null)
				{
					// Join waits for the aborted thread to end before it is dropped. This stops a
					// timer or a new thread from reading alongside it.
					m_ReadThread.Abort();
					m_ReadThread.Join();
					m_ReadThread = null;
				}
				// Start the timer
				tmrRead.Enabled = btnRelease.Enabled;
			}
			if (rdbEvent.Checked)
			{
				// Stops the timer if started
				tmrRead.Enabled = false;
				// Init a thread for message read.
				ThreadStart start = new ThreadStart(CANReadThreadFunc);
				// A new thread is created on every switch to Event. Thread objects cannot be
				// restarted.
				m_ReadThread = new Thread(start);
				// Run the thread in the background.
				m_ReadThread.IsBackground = true;
				// Start reading thread
				m_ReadThread.Start();
			}
			if (rdbManual.Checked)
			{
				// Stop reading thread if running
				if (m_ReadThread != null)
				{
					m_ReadThread.Abort();
					m_ReadThread.Join();
					m_ReadThread = null;
				}
				// Disable timer
				tmrRead.Enabled = false;
			}
			// Disables the Button "Read" if "Timer" or "Event" is Selected
			// otherwise, enable it.
			btnRead.Enabled = btnRelease.Enabled && rdbManual.Checked;
		}
		#endregion

		private string GetStringFromTable(String[] stringTable, int tableIndex)
		{
			// Codes past the end of the table get a readable fallback instead of an exception.
			if (tableIndex < stringTable.Length)
				return stringTable[tableIndex];
			return "Invalid code: " + tableIndex.ToString();
		}

		// Peak functions
		private void PeakReset()
		{
			// Each minimum starts high and each maximum starts low, so the first real reading
			// replaces it.
			peakMinSOC = 100;				//minimum %
			peakMinCellVtg = 255;			//minimum mV
			peakMaxCellVtg = 0;				//maximum mV
			peakMinTemper = 127;			//minimum C
			peakMaxTemper = -127;			//maximum C
			peakMinPackVtg = 999;			//minimum V
			peakMaxDchCurr = 0;				//maximum A
		}

		// Access functions
		//
		private void UpdateMonitoredCellNo()
		{
			// Force configuration update on next poll
			//
			nextCommToBmsState = CommToBmsState.SetVars;
		}

		// UI Element Access functions
		//
		private TextBox GetTextBox(string textBoxName)
		{
			try
			{
				System.Reflection.BindingFlags private_field = (BindingFlags.NonPublic | BindingFlags.Instance);
				// A missing field (null from GetField) or a field of another type ends up in the
				// catch, so callers get null and must check for it.
				return (TextBox)this.GetType().GetField(textBoxName, private_field).GetValue(this);
			}
			catch (System.Exception)
			{
				return null;
			}
		}
		private ToolStripMenuItem GetMenuItem(string menuItemName)
		{
			try
			{
				System.Reflection.BindingFlags private_field = (BindingFlags.NonPublic | BindingFlags.Instance);
				return (ToolStripMenuItem)this.GetType().GetField(menuItemName, private_field).GetValue(this);
			}
			catch (System.Exception)
			{
				return null;
			}
		}
		private System.Windows.Forms.Label GetLabel(string labelName)
		{
			try
			{
				System.Reflection.BindingFlags private_field = (BindingFlags.NonPublic | BindingFlags.Instance);
				return (Label)this.GetType().GetField(labelName, private_field).GetValue(this);
			}
			catch (System.Exception)
			{
				return null;
			}
		}
		private Button GetButton(string labelName)
		{
			try
			{
				System.Reflection.BindingFlags private_field = (BindingFlags.NonPublic | BindingFlags.Instance);
				return (Button)this.GetType().GetField(labelName, private_field).GetValue(this);
			}
			catch (System.Exception)
			{
				return null;
			}
		}

		private void SaveAppPreferences()
		{
			savedSettings.SelectedMainTab = tabCtrlMain.SelectedIndex;
			savedSettings.SelectedMonitorTab = tabCtrlMonitor.SelectedIndex;
			savedSettings.SelectedConfigTab = tabCtrlConfig.SelectedIndex;
			savedSettings.SelectedTestTab = tabCtrlTest.SelectedIndex;
			savedSettings.ShowCellBoardTemperature = temperCellBoardsMenuItem.Checked;
			savedSettings.SourceCurrentMeterRange = this.GetSelectedMenuText(sourceCurrentMeterMenuItem);
			savedSettings.LoadCurrentMeterRange = this.GetSelectedMenuText(loadCurrentMeterMenuItem);
			savedSettings.TripMeterRange = this.GetSelectedMenuText(tripMeterMenuItem);
			savedSettings.TripMeterMode = this.GetSelectedMenuText(tripMeterModesMenuItem);
			savedSettings.TripEnergy = tripEnergy;
			savedSettings.SortHistogramChBx = sortedHistogramMenuItem.Checked;
			savedSettings.ShowPeakValues = showPeakValuesMenuItem.Checked;
			savedSettings.MiddleMeterPower = middleMeterPowerMenuItem.Checked;
			savedSettings.CaptureRate = captureRateBox.Text;
			// Every field is assigned before Save, so all of them are written together.
			savedSettings.Save();
		}

		private void UpdateConfigsForChem(string theChemistry) 
		{
			// Iterate through the chemPresets and look-up the apt. values and update
			//
			foreach(KeyValuePair<string, string[]> chemPreset in chemPresets) 
			{
				TextBox cfgTextBox = GetTextBox(chemPreset.Key);
				// Each preset key must name a private TextBox field, or GetTextBox returns null. A
				// chemistry missing from ChemistryTypes gives an index of -1, which the indexer
				// rejects.
				string valTextInvariant = chemPreset.Value[Array.IndexOf(ChemistryTypes, theChemistry)];

				// This is the key logic that ensures that we are using the correct format - irrespective of the Culture!
				// ie. 3.183999 is fine while 3,183999 throws exception - but both should be correct as both are in invariant Culture format...
				float resultFlt = Convert.ToSingle(valTextInvariant, CultureInfo.InvariantCulture);
				// Presets are parsed as invariant but shown in the current culture. On a
				// comma-decimal system "3.183999" is displayed as "3,183999".
				cfgTextBox.Text = resultFlt.ToString();
			}
		}

		//
		// Translate from zero-relative board cell no. to (possibly) cell no. relative to base of battery
		//
		int TranposeCellNo(int actualCellNo)
		{
			// Zero-relative in, display number out. With noOfSeriesCells = 16 and both options
			// checked, cell 0 becomes 16 - 0 - 1 = 15, then 16.
			int translated = actualCellNo;

			if(cellNumberStartFromMostNegativeMenuItem.Checked)
				translated = noOfSeriesCells - actualCellNo - 1;

			if(cellNumberStartFrom1MenuItem.Checked)
				translated++;

			return translated;
		}

		//
		// Reverse function to TranposeCellNo
		//
		int UnTranposeCellNo(int displayedCellNo)
		{
			// Undoes TranposeCellNo's steps in reverse order: subtract 1 first, then mirror. With
			// 16 cells and both options checked, 16 becomes 15, then 0.
			int actualCell = displayedCellNo;

			if(cellNumberStartFrom1MenuItem.Checked)
				actualCell--;

			if(cellNumberStartFromMostNegativeMenuItem.Checked)
				actualCell = noOfSeriesCells - actualCell - 1;

			return actualCell;
		}

		//
		// Builds/Populates the monitored cell selector
		//
		private void BuildMonitoredCellSelector()
		{
			monitoredCellNumberCBox.Items.Clear();
			for (int i = 0; i < noOfSeriesCells; i++)
				monitoredCellNumberCBox.Items.Add(TranposeCellNo(i).ToString());
			
			// The stored cell is passed through the same numbering so it matches one of the item
			// texts.
			monitoredCellNumberCBox.Text = TranposeCellNo(ParseDataInt(variablesBuffer, "64", 1)).ToString();
		}

		//
		// Update the Power/Ignition info
		//
		private void UpdatePowerStatus()
		{
			// Update source power (AC)
			//
			this.sourcePwrLbl.BackColor = this.sourcePower ? OkBackColor : InactiveBackColor;
			this.sourcePwrLbl.Text = this.sourcePower ? "On" : "Off";

			// Update corresponding Battery Test Info
			//
			this.sourcePwrTestLbl.Text = sourcePwrLbl.Text;
			this.sourcePwrTestLbl.BackColor = sourcePwrLbl.BackColor;

			// Update Pictures on the Monitoring tab
			//
			this.acPowerPixBox.Visible = this.sourcePower;

			// If Load power has changed then adjust the range of load CurMeter range accordingly
			//
			if (this.loadPower != this.prevLoadPower)
			{
				// The meter range is reset only when the load state changes. prevLoadPower is
				// updated afterwards so the next call compares against this one.
				this.SetCurMeterRange();
			}
			this.prevLoadPower = this.loadPower;		

			// Update load power (DC Discharge)
			//
			this.loadPwrLbl.BackColor = (this.loadPower ? OkBackColor : InactiveBackColor);
			this.loadPwrLbl.Text = this.loadPower ? "On" : "Off";

			// Update corresponding Battery Test Info
			//
			this.loadPwrTestLbl.Text = loadPwrLbl.Text;
			this.loadPwrTestLbl.BackColor = loadPwrLbl.BackColor;

			// Update Pictures on the Monitoring tab
			//
			this.ignitionPixBox.Visible = this.loadPower;
		
			// Update Plugged-In status
			//
			bool tempPluggedState = ParseDataBool(variablesBuffer, LvlFaultFlags, 0);
			UpdateStatusLabelWFlags(this.plugdInStatusLbl, false, tempPluggedState);
		}

		private void SetComboBox(ComboBox theComboBox, int selectedIndex)
		{
			try
			{
				// An index outside the item range throws. It is swallowed, leaving the selection
				// as it was.
				theComboBox.SelectedIndex = selectedIndex;
			}
			catch (Exception) { }
		}

		/// <summary>
		/// A thread's name can be set only once, so later ticks on the same thread throw and are
		/// ignored.
		/// </summary>
		private void BmsRxTimerTick(object sender, EventArgs e)
		{
			if (serialComPort.IsOpen)
			{
				// Set the thread name!
				//
				try
				{
					// Set the name of the current thread (if you want to)
					Thread.CurrentThread.Name = "SerialEventHandler";
				}
				catch
				{
					// Ignore failures at this point!
				}

				// Invoke runs the receive on the UI thread and blocks this tick until it finishes.
				this.tabCtrlMonitor.Invoke((EventHandler)(delegate { this.RxDataFromCommPort(); }));
			}
		}

		// Clean up any resources being used.
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

}
}
