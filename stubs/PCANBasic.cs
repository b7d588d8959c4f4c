// Stand-in for the PCAN-Basic wrapper of a PEAK PCAN-USB adapter (a device, not on NuGet):
// one channel whose bus echoes every frame written back into the receive queue, as a bus with
// one other node answering would. Only the members the program calls are here.
using System;
using System.Collections.Generic;
using System.Text;

namespace Peak.Can.Basic {
    [Flags]
    public enum TPCANMessageType : byte {
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_RTR = 0x01,
        PCAN_MESSAGE_EXTENDED = 0x02,
    }

    public enum TPCANStatus : uint {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_BUSLIGHT = 0x00004,
        PCAN_ERROR_BUSHEAVY = 0x00008,
        PCAN_ERROR_BUSOFF = 0x00010,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_INITIALIZE = 0x40000,
    }

    public enum TPCANBaudrate : ushort {
        PCAN_BAUD_500K = 0x001C,
    }

    public struct TPCANMsg {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp {
        public uint millis;
    }

    public static class PCANBasic {
        public const ushort PCAN_USBBUS1 = 0x51;

        static readonly object busLock = new object();
        static readonly HashSet<ushort> initialized = new HashSet<ushort>();
        static readonly Queue<KeyValuePair<TPCANMsg, TPCANTimestamp>> rxQueue =
            new Queue<KeyValuePair<TPCANMsg, TPCANTimestamp>>();
        static readonly DateTime started = DateTime.Now;

        /// <summary>
        /// This stub ignores the baud rate and only empties the receive queue, while PCAN-Basic
        /// sets the channel's bit rate on the adapter.
        /// </summary>
        public static TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate) {
            lock (busLock) {
                initialized.Add(channel);
                rxQueue.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Uninitialize(ushort channel) {
            lock (busLock) {
                return initialized.Remove(channel) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_INITIALIZE;
            }
        }

        public static TPCANStatus Write(ushort channel, ref TPCANMsg msg) {
            lock (busLock) {
                if (!initialized.Contains(channel)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                TPCANMsg echo = msg;
                echo.DATA = new byte[8];
                if (msg.DATA != null) Array.Copy(msg.DATA, echo.DATA, Math.Min(8, msg.DATA.Length));
                TPCANTimestamp stamp = new TPCANTimestamp();
                stamp.millis = (uint)(DateTime.Now - started).TotalMilliseconds;
                rxQueue.Enqueue(new KeyValuePair<TPCANMsg, TPCANTimestamp>(echo, stamp));
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Read(ushort channel, out TPCANMsg msg, out TPCANTimestamp stamp) {
            lock (busLock) {
                msg = new TPCANMsg();
                stamp = new TPCANTimestamp();
                if (!initialized.Contains(channel)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                if (rxQueue.Count == 0) return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                KeyValuePair<TPCANMsg, TPCANTimestamp> frame = rxQueue.Dequeue();
                msg = frame.Key;
                stamp = frame.Value;
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Reset(ushort channel) {
            lock (busLock) {
                if (!initialized.Contains(channel)) return TPCANStatus.PCAN_ERROR_INITIALIZE;
                rxQueue.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus GetStatus(ushort channel) {
            lock (busLock) {
                return initialized.Contains(channel) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_INITIALIZE;
            }
        }

        /// <summary>
        /// Any status other than PCAN_ERROR_INITIALIZE leaves the buffer empty in this stub, and
        /// the language argument is ignored. PCAN-Basic writes a text for each status in the
        /// language asked for.
        /// </summary>
        public static TPCANStatus GetErrorText(TPCANStatus error, ushort language, StringBuilder buffer) {
            buffer.Clear();
            // The program asks only for the texts of failures, and the stand-in's one failure is this.
            if (error == TPCANStatus.PCAN_ERROR_INITIALIZE) buffer.Append("The channel is not initialized");
            return TPCANStatus.PCAN_ERROR_OK;
        }
    }
}
