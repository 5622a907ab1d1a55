/*
 * Queues outgoing packets for the link. Each response frame is cut into pieces of
 * SimulationConnection.FrameSize, and each piece is encapsulated and queued in order. Packages are
 * then taken one at a time, and the last one is kept for GetLastPackage. The sendAck and sendNack
 * flags record that a bare acknowledgement is owed; SendAck and SendNack return it and clear the
 * flag.
 */
using com.calranix.api.native;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace com.calranix.api{
    class FrameSender{
        Queue<byte[]> sendQueue;
        byte[] lastPackage;
        public bool sendAck { get; set; }
        public bool sendNack { get; set; }
        readonly byte[] POSITIVE_ACK = new byte[] { 0x10, 0x06 };
        readonly byte[] NEGATIVE_ACK = new byte[] { 0x10, 0x15 };
        readonly byte[] SESSION_END = new byte[] { 0x10, 0x04 };

        public FrameSender() {
            this.sendQueue = new Queue<byte[]>();
        }

        public void AddResponse(List<Frame> commandFrames) {
            foreach (Frame frame in commandFrames){
                foreach (Frame f in frame.Prepare(SimulationConnection.FrameSize)){
                    this.sendQueue.Enqueue(f.Encapsulate());
                }
            }
        }

        /// <summary>
        /// Dequeue throws on an empty queue, so check HasNextPackage first; the package taken is
        /// remembered for GetLastPackage.
        /// </summary>
        public byte[] GetNextPackage() {
            this.lastPackage = sendQueue.Dequeue();
            return this.lastPackage;
        }

        public byte[] SendAck() {
            this.sendAck = false;
            return POSITIVE_ACK;
        }

        public byte[] SendNack() {
            this.sendNack = false;
            return NEGATIVE_ACK;
        }
        public byte[] GetLastPackage() {
            return this.lastPackage;
        }

        public bool HasNextPackage() {
            return this.sendQueue.Count > 0;
        }

    };
}
