/*
 * Two jobs are handled here: writing capture rows and reading a PCAN CAN channel. Each capture row
 * is one tab-separated line of values shown on the form, appended to the file whose header
 * CaptureDataFileMenuClick wrote. For CAN, btnInit_Click opens the channel and starts a reader.
 * ReadMessages drains the receive queue into one MessageStatus per ID and frame type, guarded by
 * the list's SyncRoot lock, and passes each frame to RxCanMsg on the form's thread.
 * DisplayMessages then copies only the changed rows into the list view. btnRelease_Click stops
 * every reader before it uninitializes the channel.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Peak.Can.Basic;

namespace Fenreza {
    public partial class LithiumateProGUI : Form {

        #region data capture

        /// <summary>
        /// Appends one line to the capture file, in the columns of the header that
        /// CaptureDataFileMenuClick wrote: the point number, the values it names, the monitored
        /// cell's data and one value a cell.
        /// </summary>
        private void CaptureData() {
            // The counter rises before the line is built, so the first row after a new file is
            // numbered 1.
            capturePointNo++;
            string captureLine = string.Join("\t", new string[] {
                capturePointNo.ToString(), DateTime.Now.ToString("HH:mm:ss"), packVtgBox.Text, packCurrBox.Text,
                socBox.Text, minCellVtgBox.Text, avgCellVtgBox.Text, maxCellVtgBox.Text, minTempBox.Text,
                maxTempBox.Text }) + '\t' + monitCellCaptureData + cellValues;
            // Each of the three parts ends with one tab; the last one is dropped.
            File.AppendAllText(captureFilePath, captureLine.Substring(0, captureLine.Length - 1) + Environment.NewLine);
        }

        #endregion

        #region CAN channel

        /// <summary>
        /// Every PCANBasic call in this file uses this one channel handle.
        /// </summary>
        private ushort m_PcanHandle = PCANBasic.PCAN_USBBUS1;
        // One MessageStatus a CAN ID; the read thread and the display timer share it under its lock.
        private ArrayList m_LastMsgsList = new ArrayList();
        /// <summary>
        /// Null when no reader thread runs; CANReadThreadFunc compares itself against this field to
        /// decide whether to continue.
        /// </summary>
        private Thread m_ReadThread;

        /// <summary>
        /// A row of the message list: the last frame of one CAN ID, how many came, and the time of
        /// the last one or the time between the last two.
        /// </summary>
        private class MessageStatus {
            public TPCANMsg Msg;
            public uint TimeStamp;
            /// <summary>
            /// Stays 0 until a second frame with the same ID arrives.
            /// </summary>
            public uint Period;
            public int Count = 1;
            /// <summary>
            /// The list view row index, which is the order of the ID's first arrival.
            /// </summary>
            public int Position;
            /// <summary>
            /// True at creation, so the first DisplayMessages pass adds the row.
            /// </summary>
            public bool Updated = true;
            private bool showingPeriod = true;

            public MessageStatus(TPCANMsg msg, TPCANTimestamp timeStamp, int position) {
                Msg = msg;
                TimeStamp = timeStamp.millis;
                Position = position;
            }

            public void Update(TPCANMsg msg, TPCANTimestamp timeStamp) {
                Msg = msg;
                // Computed before TimeStamp is overwritten: stamps 1200 then 1300 give a period of
                // 100.
                Period = timeStamp.millis - TimeStamp;
                TimeStamp = timeStamp.millis;
                Count++;
                Updated = true;
            }

            public bool ShowingPeriod {
                get { return showingPeriod; }
                set {
                    // Changing the display mode marks the row for redraw even without a new frame;
                    // setting the same value leaves Updated as it was.
                    Updated |= showingPeriod != value;
                    showingPeriod = value;
                }
            }

            public string[] Columns() {
                bool isRemote = (Msg.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_RTR) != 0;
                bool isExtended = (Msg.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_EXTENDED) != 0;
                StringBuilder data = new StringBuilder();
                // Remote frames carry no data, so nothing is appended; LEN 2 with bytes 0x01, 0xAB
                // gives "01 AB".
                for (int i = 0; !isRemote && i < Msg.LEN; i++) data.Append(Msg.DATA[i].ToString("X2") + " ");
                return new string[] {
                    (isExtended ? "EXTENDED" : "STANDARD") + (isRemote ? "/RTR" : ""),
                    Msg.ID.ToString(isExtended ? "X8" : "X3") + "h",
                    Msg.LEN.ToString(),
                    isRemote ? "Remote request" : data.ToString().TrimEnd(),
                    Count.ToString(),
                    (ShowingPeriod ? Period : TimeStamp).ToString() };
            }
        }

        private void btnInit_Click(object sender, EventArgs e) {
            TPCANStatus result = PCANBasic.Initialize(m_PcanHandle, TPCANBaudrate.PCAN_BAUD_500K);
            if (result != TPCANStatus.PCAN_ERROR_OK) {
                MessageBox.Show(GetFormatedError(result));
                return;
            }
            // The buttons change only after a successful initialize, so a failure leaves Init
            // available.
            btnInit.Enabled = false;
            btnRelease.Enabled = true;
            IncludeTextMessage("Channel initialized at 500 kbit/s");
            // Starts the reader that the selected radio button names.
            rdbTimer_CheckedChanged(this, EventArgs.Empty);
        }

        private void btnRelease_Click(object sender, EventArgs e) {
            if (m_ReadThread != null) {
                // Join waits for the thread to end, so no Read overlaps the Uninitialize below.
                m_ReadThread.Abort();
                m_ReadThread.Join();
                m_ReadThread = null;
            }
            // The timer is stopped too, as either reader may be the active one.
            tmrRead.Enabled = false;
            PCANBasic.Uninitialize(m_PcanHandle);
            btnInit.Enabled = true;
            btnRelease.Enabled = false;
            btnRead.Enabled = false;
            IncludeTextMessage("Channel released");
        }

        private void btnRead_Click(object sender, EventArgs e) {
            ReadMessages();
        }

        private void CANReadThreadFunc() {
            // A thread that the form has since replaced or dropped ends here.
            while (Thread.CurrentThread == m_ReadThread) {
                ReadMessages();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Reads every frame waiting on the channel into the message list, and hands each one to
        /// RxCanMsg on the form's thread.
        /// </summary>
        private void ReadMessages() {
            TPCANMsg msg;
            TPCANTimestamp timeStamp;
            TPCANStatus result;
            // The loop drains every waiting frame; any status other than OK ends it.
            while ((result = PCANBasic.Read(m_PcanHandle, out msg, out timeStamp)) == TPCANStatus.PCAN_ERROR_OK) {
                lock (m_LastMsgsList.SyncRoot) {
                    MessageStatus row = null;
                    foreach (MessageStatus status in m_LastMsgsList)
                        if (status.Msg.ID == msg.ID && status.Msg.MSGTYPE == msg.MSGTYPE) row = status;
                    if (row != null) {
                        row.Update(msg, timeStamp);
                    } else {
                        // Count before Add makes positions consecutive in arrival order.
                        row = new MessageStatus(msg, timeStamp, m_LastMsgsList.Count);
                        row.ShowingPeriod = chbShowPeriod.Checked;
                        m_LastMsgsList.Add(row);
                    }
                }
                // msg is declared outside the loop and overwritten by the next Read, so each
                // queued delegate captures its own copy.
                TPCANMsg received = msg;
                OnFormThread(delegate { RxCanMsg(received); });
            }
            // An empty queue is the normal end of a drain; only other statuses are reported.
            if (result != TPCANStatus.PCAN_ERROR_QRCVEMPTY) {
                OnFormThread(delegate { IncludeTextMessage(GetFormatedError(result)); });
            }
        }

        private void OnFormThread(MethodInvoker action) {
            // BeginInvoke queues the call without waiting, so the reader never blocks on the form;
            // on the form's own thread the action runs at once.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        private void DisplayMessages() {
            lock (m_LastMsgsList.SyncRoot) {
                foreach (MessageStatus status in m_LastMsgsList) {
                    if (!status.Updated) continue;
                    string[] columns = status.Columns();
                    // A position past the item count means the row is not shown yet; rows are
                    // visited in position order, so Add puts it at that index.
                    if (status.Position >= lstMessages.Items.Count) {
                        lstMessages.Items.Add(new ListViewItem(columns));
                    } else {
                        ListViewItem item = lstMessages.Items[status.Position];
                        for (int i = 0; i < columns.Length; i++) item.SubItems[i].Text = columns[i];
                    }
                    // Clearing the flag lets later passes skip rows with no new frame.
                    status.Updated = false;
                }
            }
        }

        private void IncludeTextMessage(string strMsg) {
            lbxInfo.Items.Add(strMsg);
            // Selecting the newest entry keeps it in view.
            lbxInfo.SelectedIndex = lbxInfo.Items.Count - 1;
        }

        private string GetFormatedError(TPCANStatus error) {
            StringBuilder errorText = new StringBuilder(256);
            // If the text cannot be fetched, the message shows the status code in hex instead.
            if (PCANBasic.GetErrorText(error, 0x09, errorText) != TPCANStatus.PCAN_ERROR_OK)
                return string.Format("An error occurred: the text of error code {0:X} could not be retrieved", error);
            return errorText.ToString();
        }

        #endregion
    }
}
