/*
 * Builds and parses the byte frames of a DLE-delimited link protocol. A frame holds a command
 * code, an optional status, a declared data length and the data. Encapsulate writes the start
 * marker, the header fields (first or only frame), the data, an ending marker and a CRC. Prepare
 * splits the data into escaped chunks that fit a given frame size and returns one frame per chunk,
 * so callers should run Prepare and then Encapsulate each result, since Encapsulate does not
 * escape the data. The byte-field constructor rebuilds a received frame, and ValidateLenght checks
 * the declared length against the data gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace com.calranix.api
{
    internal sealed class Frame
    {
        /// <summary>
        /// Field widths in bytes before escaping. CalculateChunkSize subtracts them from the frame
        /// size to find the room left for data.
        /// </summary>
        public const int CODE_LENGTH = 4;
        public const int LENGTH_LENGTH = 6;
        public const int STATUS_LENGTH = 4;
        public const int CHECKSUM_LENGTH = 2;
        public const int FRAME_START_LENGTH = 2;
        public const int FRAME_END_LENGTH = 2;

        /// <summary>
        /// Each marker is DLE followed by one of the ControlCharacters values.
        /// </summary>
        public static readonly byte[] POSITIVE_ACK = {0x10, 0x06};
        public static readonly byte[] NEGATIVE_ACK = {0x10, 0x15};
        public static readonly byte[] SESSION_END = {0x10, 0x04};
        public static readonly byte[] FRAME_START = {0x10, 0x02};
        public static readonly byte[] FRAME_END = {0x10, 0x03};
        public static readonly byte[] PARTIAL_FRAME_END = {0x10, 0x17};

        public enum ControlCharacters : byte
        {
            STX = 0x02, // Start of frame. Not escaped.
            ETX = 0x03, // End of frame. Not escaped.
            EOT = 0x04, // End of the sesion. 
            ENQ = 0x05, // Negotiation.
            ACK = 0x06, // Positive ACK.
            DLE = 0x10, // DLE. Not escaped.
            NAK = 0x15, // Negative ACK.
            ETB = 0x17, // End of part of a multi-part comnand. Not escaped.
            REQ = 0x30, // Device request.  
            RES = 0x31, // Device response.
        }

        public Code FrameCode { get; private set; }
        public MemoryStream DataStream { get; private set; }
        public EftStatus Status { get; private set; }
        public FrameTypeEnding FrameType { get; private set; }
        /// <summary>
        /// Declared data length written into the header. For a head frame from Prepare this is the
        /// unescaped total over all parts; for later parts it is 0.
        /// </summary>
        public int ValidationLength { get; private set; }
        public byte[] CodeBytes { get; private set; }
        public byte[] StatusBytes { get; private set; }
        public byte[] LengthBytes { get; private set; }
        /// <summary>
        /// Set only by the byte-field constructor and publicly writable. Setting it does not change
        /// DataStream, which GetData and Encapsulate read.
        /// </summary>
        public byte[] DataBytes { get; set; }
        public byte[] ChechsumBytes { get; private set; }
        public byte[] EndingBytes { get; private set; }

        public Frame(Code code, byte[] data)
            : this(code, data, default(EftStatus), FrameTypeEnding.SingleFrame)
        {
        }

        public Frame(Code code, byte[] data, EftStatus status, FrameTypeEnding frameTypeEnding)
            : this(code, data, status, frameTypeEnding, 0)
        {
        }

        /// <summary>
        /// Shared zero-length array used as the status field when none is written, and as the data
        /// of an empty frame.
        /// </summary>
        private readonly byte[] empty = new byte[0];

        public Frame(Code code, byte[] data, EftStatus status, FrameTypeEnding frameTypeEnding, int validationLength)
        {
            FrameCode = code;
            DataStream = new MemoryStream();
            // The data must be non-null. Its bytes are copied into a new stream, so later changes
            // to the array do not reach the frame.
            DataStream.Write(data, 0, data.Length);
            Status = status;
            FrameType = frameTypeEnding;
            ValidationLength = validationLength;
        }


        /// <summary>
        /// Rebuilds a received frame from its raw fields: the code is looked up, the status is
        /// parsed from hex digits and the length from ASCII. The frame type is always SingleFrame
        /// here, whatever the ending bytes hold.
        /// </summary>
        public Frame(byte[] codeBytes, byte[] statusBytes, byte[] lengthBytes, byte[] dataBytes,
            byte[] chechsumBytes, byte[] endingBytes)
            : this(
                Codes.GetCode(codeBytes), dataBytes, EftStatuses.GetStatus(statusBytes),
                FrameTypeEnding.SingleFrame, Util.AsciiBytesToInt(lengthBytes))
        {
            CodeBytes = codeBytes;
            StatusBytes = statusBytes;
            LengthBytes = lengthBytes;
            DataBytes = dataBytes;
            ChechsumBytes = chechsumBytes;
            EndingBytes = endingBytes;
        }

        /// <summary>
        /// Doubles every DLE so that it cannot be read as the start of a marker. For example, the
        /// bytes 0x10 0x02 become 0x10 0x10 0x02.
        /// </summary>
        private static byte[] Escape(IEnumerable<byte> dataToEscape)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte b in dataToEscape)
            {
                ms.WriteByte(b);
                if (b == (byte) ControlCharacters.DLE)
                {
                    ms.WriteByte(b);
                }
            }
            return ms.ToArray();
        }


        private static byte[] LengthToEscapedByteArray(int length)
        {
            // Six uppercase hex digits as ASCII, e.g. 300 becomes "00012C". A length above
            // 0xFFFFFF would produce more than six digits.
            return Escape(Util.StringToBytes(length.ToString("X6")));
        }

        private static byte[] StatusToEscapedByteArray(EftStatus status)
        {
            // The status is cast to a byte and written as four hex digits, e.g. 0x1A becomes
            // "001A". Hex digits never equal DLE, so escaping leaves them as they are.
            return Escape(Util.StringToBytes(((byte) status).ToString("X4")));
        }

        private byte[] commandToEscapedByteArray(Code code)
        {
            return Escape(code.GetBytes());
        }


        /// <summary>
        /// A response code (fourth byte '1') carries a status, as both readers expect.
        /// </summary>
        private bool HasStatus()
        {
            return FrameCode.GetCode().EndsWith("1");
        }

        public bool IsMultipart()
        {
            // Only head and body parts count. A MultipartEnd frame returns false.
            return FrameType == FrameTypeEnding.MultipartHead || FrameType == FrameTypeEnding.MultipartBody;
        }

        private Int32 GetDataLength()
        {
            return (Int32) DataStream.Length;
        }

        /// <summary>
        /// Splits data into chunks that are already escaped, so each DLE is written twice. A chunk
        /// is closed before a byte would not fit, which keeps a doubled DLE pair from ever being
        /// split across chunks.
        /// </summary>
        private List<byte[]> GetEscapedDataChunks(int chunkSize, IEnumerable<byte> data)
        {
            List<byte[]> chunks = new List<byte[]>();
            MemoryStream ms = new MemoryStream();
            foreach (byte b in data)
            {
                bool isEscapeChar = b == (byte) ControlCharacters.DLE;
                int oneExtraByte = isEscapeChar ? 1 : 0;

                // The first-chunk size applies until one chunk has been added, because only the
                // first frame carries the header fields.
                int actualChunkSize = CalculateChunkSize(chunkSize, !chunks.Any());

                // Trace with an 80-byte limit: at 79 bytes a plain byte still fits and makes 80,
                // and the next byte closes the chunk. A DLE arriving at 79 closes the chunk first,
                // because its pair would need 81.
                if (ms.Length + oneExtraByte >= actualChunkSize)
                {
                    chunks.Add(ms.ToArray());
                    ms.SetLength(0);
                }
                ms.WriteByte(b);
                if (isEscapeChar)
                {
                    ms.WriteByte(b);
                }
            }
            // Keeps the final partial chunk. Empty input yields no chunks at all.
            if (ms.Length > 0)
            {
                chunks.Add(ms.ToArray());
            }

            return chunks;
        }

        /// <summary>
        /// Worked example with chunkSize 100 and a response code: the first chunk gets
        /// 100-2-4-4-6-2-2 = 80 bytes. Without a status it gets 84. Later chunks carry no header
        /// and get 100-2-2-2 = 94.
        /// </summary>
        private int CalculateChunkSize(int chunkSize, bool isFirst)
        {
            // The status field is counted only for a response code, matching Encapsulate.
            int statusSize = HasStatus() ? STATUS_LENGTH : 0;
            int lengthOfFirstChunk = chunkSize - FRAME_START_LENGTH - CODE_LENGTH - statusSize - LENGTH_LENGTH -
                                     CHECKSUM_LENGTH - FRAME_END_LENGTH;
            int lengthOfOtherChunks = chunkSize - FRAME_START_LENGTH - CHECKSUM_LENGTH - FRAME_END_LENGTH;

            return isFirst ? lengthOfFirstChunk : lengthOfOtherChunks;
        }


        public bool ValidateLenght()
        {
            // Compares the declared length with the bytes currently in DataStream. For a multipart
            // message this holds only after every part has been added with AppendData.
            return ValidationLength == GetDataLength();
        }

        public override string ToString()
        {
            // Renders the full encoded frame in hex, rebuilding it and its CRC on each call.
            return Util.BytesToHexString(Encapsulate());
        }

        public void AppendData(byte[] extraData)
        {
            DataStream.Write(extraData, 0, extraData.Length);
        }

        public byte[] GetData()
        {
            return DataStream.ToArray();
        }

        public byte[] Encapsulate()
        {
            MemoryStream ms = new MemoryStream();

            try
            {
                ms.Write(FRAME_START, 0, FRAME_START.Length);

                // The header fields go only into a single frame or the first part of a multipart
                // message.
                if (FrameType == FrameTypeEnding.SingleFrame || FrameType == FrameTypeEnding.MultipartHead)
                {
                    byte[] encapsulatedCode = commandToEscapedByteArray(FrameCode);
                    byte[] encapsulatedStatus = HasStatus()
                        ? StatusToEscapedByteArray(Status)
                        : empty;
                    // Writes ValidationLength, not the length of this frame's data, so a head
                    // frame states the total for all parts.
                    byte[] encapsulatedDataLength = LengthToEscapedByteArray(ValidationLength);
                    ms.Write(encapsulatedCode, 0, encapsulatedCode.Length);
                    ms.Write(encapsulatedStatus, 0, encapsulatedStatus.Length);
                    ms.Write(encapsulatedDataLength, 0, encapsulatedDataLength.Length);
                }

                // Written as is. Data from Prepare is already escaped, and any other data must be
                // escaped before it is passed in.
                byte[] dataToEncapsulate = GetData();
                ms.Write(dataToEncapsulate, 0, dataToEncapsulate.Length);

                // A complete frame, or the last part, ends with DLE ETX. A head or body part ends
                // with DLE ETB.
                byte[] ending = FrameType == FrameTypeEnding.SingleFrame || FrameType == FrameTypeEnding.MultipartEnd
                    ? FRAME_END
                    : PARTIAL_FRAME_END;
                ms.Write(ending, 0, ending.Length);

                // The CRC is computed by Crypto over the bytes built so far, with the start-marker
                // length passed alongside, and it is appended after the ending.
                byte[] crc = Crypto.ProcessCrc(Crypto.Crc(ms.ToArray(), FRAME_START.Length, (int) ms.Length));
                ms.Write(crc, 0, crc.Length);
            }
            catch (IOException ioe)
            {
                // A write failure is only logged. The method still returns whatever bytes were
                // written before it.
                Logger.Log(LogLevel.Debug, "Unable to write to stream in prepare" + ioe.Message + " " + ioe.StackTrace);
            }

            return ms.ToArray();
        }


        public List<Frame> Prepare(int chunkSize)
        {
            List<Frame> frames = new List<Frame>();
            // The chunks come back already escaped, so the frames built from them must not be
            // escaped again.
            List<byte[]> chunks = GetEscapedDataChunks(chunkSize, GetData());

            // No data still yields one SingleFrame that carries the code, the status and a zero
            // length.
            if (!chunks.Any())
            {
                FrameTypeEnding frameType = FrameTypeEnding.SingleFrame;
                Code code = FrameCode;
                EftStatus status = Status;
                int validationLength = 0;
                frames.Add(new Frame(code, empty, status, frameType, validationLength));
            }
            else
            {
                for (int i = 0; i < chunks.Count; i++)
                {
                    FrameTypeEnding frameType;
                    Code code;
                    EftStatus status;
                    int validationLength;
                    if (i == 0)
                    {
                        // A single chunk gives a SingleFrame; more than one chunk makes this the
                        // head.
                        frameType = chunks.Count > 1 ? FrameTypeEnding.MultipartHead : FrameTypeEnding.SingleFrame;
                        code = FrameCode;
                        status = Status;
                        // The unescaped total, so the receiver can check the data it reassembles
                        // with ValidateLenght.
                        validationLength = (int) DataStream.Length;
                    }
                    else if (i > 0 && i == chunks.Count - 1)
                    {
                        frameType = FrameTypeEnding.MultipartEnd;
                        code = FrameCode;
                        // Parts after the first carry no header, so their status and length are
                        // not encoded.
                        status = EftStatus.Unknown;
                        validationLength = 0;
                    }
                    else
                    {
                        frameType = FrameTypeEnding.MultipartBody;
                        code = FrameCode;
                        status = EftStatus.Unknown;
                        validationLength = 0;
                    }

                    frames.Add(new Frame(code, chunks.ElementAt(i), status, frameType, validationLength));
                }
            }
            return frames;
        }
    }
}
