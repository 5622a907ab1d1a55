/*
 * Parses raw link bytes from the point of sale. DetermineMessageType sorts a packet into a control
 * message or a partial or final data frame by its first two and last four bytes. ValidateChecksum
 * then unescapes the body, splits it into header fields and information, stores it as the current
 * frame, and compares the sent CRC with one computed over the escaped bytes. GetFrame returns the
 * frame from the last ValidateChecksum call, whether or not its CRC matched.
 */
using InTheHand.Net;
using System;
using System.IO;
using System.Management;

namespace com.calranix.api
{
    class FrameReader
    {
        

        public FrameReader()
        {
			currentFrame = null;
        }
		public enum MessageType {Ack, Nack, SessionEnd, PartialFrame, EndFrame}
		/// <summary>
		/// A control message is two bytes, DLE and a control byte. A data frame ends with DLE, a
		/// block-end byte and two CRC bytes; ETB in the block-end slot marks a partial frame, and
		/// any other byte there a final one.
		/// </summary>
		public MessageType DetermineMessageType(byte[] dataBytes)
		{
            if (dataBytes.Length < 2){
                throw new ArgumentOutOfRangeException("Invalid frame from SDK");
            }
            if (dataBytes[0] != FrameHolder.DLE) {
                throw new ArgumentOutOfRangeException("First character not DLE");
            }
            if (dataBytes[1] == FrameHolder.ACK) {
				return MessageType.Ack;
			}
            if (dataBytes[1] == FrameHolder.NACK) {
				return MessageType.Nack;
			}   
            if (dataBytes[1] == Constants.END_OF_SESSION) {
                return MessageType.SessionEnd;
            }
            if (dataBytes[dataBytes.Length-4] != FrameHolder.DLE)
            {
                throw new ArgumentOutOfRangeException("Fourth last character not DLE");
            }
            if (dataBytes[dataBytes.Length-3] == (byte) Frame.ControlCharacters.ETB)
            {
                return MessageType.PartialFrame;
            }
			return MessageType.EndFrame;
		}

        /// <summary>
        /// Undoes DLE doubling in [start, end): the first DLE of a pair is kept and the second
        /// skipped, so DLE DLE x becomes DLE x.
        /// </summary>
        private byte[] CleanData(byte[] escapedData, int start, int end){
            MemoryStream builder = new MemoryStream();
            bool escape = false;
            for (int i = start; i < end; i++){
                if (escapedData[i] == FrameHolder.DLE){
                    if (escape)
                    {
                        escape = false;
                        continue;
                    }
                    escape = true;
                } 
                builder.WriteByte(escapedData[i]);
            }

            return builder.ToArray();
        }

		/// <summary>
		/// The body between the 2-byte header and 4-byte trailer is unescaped. It splits into code
		/// (4), status (4, only when the code's fourth byte is '1'), length (6) and
		/// information.
		/// </summary>
		public bool ValidateChecksum(byte[] frameBytes, bool shouldReadCode)
        {
            MemoryStream stream = new MemoryStream();
                

            // The CRC input is the escaped bytes from after the header through the DLE and
            // block-end byte, without the two CRC bytes. The field split instead uses the
            // unescaped body, which stops before the trailer.
            stream.Write(frameBytes, 2, frameBytes.Length - 4);
            byte[] data = this.CleanData(frameBytes, 2, frameBytes.Length - 4);

            byte[] code = new byte[4];
            byte[] statusBytes = new byte[4];
            byte[] lengthBytes = new byte[6];
            byte[] crcBytes = new byte[2];
            byte[] endingBytes = new byte[2];
            int ix = 0;
            // Continuation parts are read with shouldReadCode false and carry no header, so their
            // whole body becomes information.
            if (shouldReadCode)
            {
                Array.Copy(data, ix, code, 0, 4);
                ix += 4;
                if (code[3] == '1') {
                    Array.Copy(data, ix, statusBytes, 0, 4);
                    ix += 4;
                }
                Array.Copy(data, ix, lengthBytes, 0, 6);
                ix += 6;
                
            }

            byte[] information = new byte[data.Length - ix];
            Array.Copy(data, ix, information, 0, information.Length);


            // Bytes at -4 and -3 become endingBytes; the last two become crcBytes, which GetCrc
            // compares with.
            Array.Copy(frameBytes, frameBytes.Length - 4, endingBytes, 0, 2);
            Array.Copy(frameBytes, frameBytes.Length - 2, crcBytes, 0, 2);
            
            
            

            // The frame is stored before the CRC check, so GetFrame returns it even when the check
            // fails.
            currentFrame = new Frame(code, statusBytes, lengthBytes, information, crcBytes, endingBytes);

            byte[] checksumBytes = stream.ToArray();
            int sentCrc = Crypto.GetCrc(crcBytes);
            int generatedCrc = Crypto.Crc(checksumBytes, 0, checksumBytes.Length);
            if (sentCrc == generatedCrc)
            {
                return true;
            }
            return false;
        }

        public Frame GetFrame(){
            return currentFrame;
        }


        private Frame currentFrame;
    }
}
