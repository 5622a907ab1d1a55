/*
 * Turns a received byte stream into link events for an IEftEvent listener. ProcessRawData appends
 * each chunk to a fixed 10000-byte buffer and parses from its front in a loop: in state Start a
 * DLE followed by ACK, NAK or END_OF_SESSION raises that event at once, while DLE STX switches to
 * FindEnd, which waits until a closing DLE ETB or DLE ETX and two checksum bytes are buffered. A
 * complete frame is checksummed, unescaped and split into code, status, length and content, and
 * consumed bytes are shifted out. Bytes of an unfinished frame stay buffered for the next call,
 * and wasMultipart makes the frame after an ETB-ended one parse without a header.
 */
using System;
using System.IO;

namespace com.calranix.api
{
    internal sealed class EftProtocolProcessor
    {
        /// <summary>
        /// Bytes 0 to currentSize-1 are unparsed input; every consumed prefix is shifted out, so a
        /// message always starts at index 0.
        /// </summary>
        private byte[] currentData;
        private int currentSize;
        /// <summary>
        /// Start or FindEnd; FindEnd means the buffer begins with DLE STX whose end has not been
        /// found yet.
        /// </summary>
        private int state;
        /// <summary>
        /// True when the last frame ended in ETB, so CreateFrameFromBuffer parses the next frame as
        /// a continuation with no header.
        /// </summary>
        private bool wasMultipart;
        private IEftEvent eftEvent;
        private const int MAX_BUFFER_SIZE = 10000;
        private const int MIN_FRAME_SIZE = 7;
        private const int Start = 0;
        private const int FindEnd = 1;
        
        public EftProtocolProcessor(IEftEvent eftEvent)
        {
            this.eftEvent = eftEvent;
            currentData = new byte[MAX_BUFFER_SIZE];
            ResetState();
        }

        /// <summary>
        /// Forgets buffered bytes by size only and ends any multipart message; the array contents
        /// are left as they are.
        /// </summary>
        public void ResetState()
        {
            state = Start;
            currentSize = 0;
            wasMultipart = false;
        }

        /// <summary>
        /// A non-positive count returns before any parsing, and a chunk that would pass
        /// MAX_BUFFER_SIZE throws OverflowException with the buffer unchanged; for example 9995
        /// buffered bytes plus 10 received throws.
        /// </summary>
        public void ProcessRawData(byte[] data, int bytesReceived)
        {
            if (bytesReceived > 0)
            {
                if (currentSize + bytesReceived <= MAX_BUFFER_SIZE)
                {
                    Array.Copy(data, 0, currentData, currentSize, bytesReceived);
                    currentSize += bytesReceived;
                }
                else
                {
                    throw new OverflowException("Working buffer overflow.");
                }
            }
            else
            {
                return;
            }

            // Set when the rest of the buffer cannot be parsed yet; otherwise each pass consumes
            // currentReadIndex bytes and parsing continues until the buffer is empty.
            bool saveForTomorrow = false;
            do
            {
                int currentReadIndex = 0;

                // Two bytes are needed to tell what kind of message starts here, so a lone byte
                // waits for the next call.
                if (currentSize > 1)
                {
                    switch (state)
                    {
                        case Start:
                            // The post-increment leaves currentReadIndex at 1, the position of the
                            // byte after the DLE, on every path below.
                            if (currentData[currentReadIndex++] != Constants.DLE)
                            {
                                Logger.Log(LogLevel.Debug, "First character read is not a DLE. Message must be corrupt. Attempting to find a valid header.");
                                // Searches from index 1 for a DLE followed by a header byte and
                                // gets that byte's index; a match cannot lie before index 1, so 0
                                // means none was found.
                                int tmpCurIndex = FindPattern(currentData, currentSize, currentReadIndex, Constants.STX, Constants.ACK, Constants.NAK, Constants.END_OF_SESSION);
                                if (tmpCurIndex == 0)
                                {
                                    Logger.Log(LogLevel.Debug, "Did not find a valid header. Throwing corrupt message away: " + Util.BytesToHexString(currentData, 0, currentSize));
                                    currentSize = 0;
                                    currentReadIndex = 0;
                                    break;
                                }
                                else
                                {
                                    Logger.Log(LogLevel.Debug, "Found a valid header. Fixing buffer. Throwing corrupt message away." + Util.BytesToHexString(currentData, 0, tmpCurIndex - 1));
                                    // Shifts the buffer so the DLE before the found byte lands at
                                    // index 0; for example a match at index 5 drops bytes 0 to 3,
                                    // and the header byte then sits at index 1 where the checks
                                    // below read it.
                                    currentSize = TranslateBuffer(currentData, tmpCurIndex - 1, currentSize);
                                }
                            }

                            // Each of these three messages is two bytes, DLE and its code, and
                            // raises its event with a null frame.
                            if (currentData[currentReadIndex] == Constants.ACK)
                            {
                                state = Start;
                                currentReadIndex++;
                                eftEvent.OnEftEvent(FrameReceivedType.PositiveACKReceived, null);
                                break;
                            }
                            else if (currentData[currentReadIndex] == Constants.NAK)
                            {
                                state = Start;
                                currentReadIndex++;
                                eftEvent.OnEftEvent(FrameReceivedType.NegativeACKReceived, null);
                                break;
                            }
                            else if (currentData[currentReadIndex] == Constants.END_OF_SESSION)
                            {
                                state = Start;
                                currentReadIndex++;
                                eftEvent.OnEftEvent(FrameReceivedType.EndOfSessionReceived, null);
                                break;
                            }
                            else if (currentData[currentReadIndex] == Constants.STX)
                            {
                                state = FindEnd;
                                // Leaves currentReadIndex at 0, so nothing is shifted out and the
                                // next pass starts FindEnd on the same DLE STX.
                                currentReadIndex--;
                            }
                            // Any other byte after DLE leaves currentReadIndex at 1, so only that
                            // DLE is dropped and the next pass looks again.
                            break;

                        case FindEnd:
                            // Searches past DLE STX for DLE ETB or DLE ETX and gets the index of
                            // ETB or ETX; two checksum bytes follow it. Example: DLE STX d1 d2 DLE
                            // ETX c1 c2 has ETX at 5, so the frame is 8 bytes, 5 + 2 + 1.
                            int tmpEndIndex = FindPattern(currentData, currentSize, 2, (byte) Frame.ControlCharacters.ETB, (byte) Frame.ControlCharacters.ETX);
                            if (tmpEndIndex > 0)
                            {
                                if (tmpEndIndex + 2 + 1 <= currentSize)
                                {
                                    currentReadIndex = tmpEndIndex + 2 + 1;
                                    // currentReadIndex is now the frame length, so the frame is
                                    // shifted out below whether or not its checksum holds.
                                    if (ValidateChecksum(currentData, currentReadIndex)) {
                                        Logger.Log(LogLevel.Full, "checksum valid, will process");
                                        try
                                        {
                                            Frame receivedFrame = CreateFrameFromBuffer(currentData, currentReadIndex, wasMultipart);
                                            // Kept for the next frame, which is then parsed as a
                                            // continuation without a header.
                                            wasMultipart = receivedFrame.IsMultipart();
                                            eftEvent.OnEftEvent(FrameReceivedType.FrameReceived, receivedFrame);
                                        }
                                        catch (Exception e)
                                        {
                                            // A frame that cannot be read is answered like a bad
                                            // checksum, and the buffer moves past it.
                                            Logger.Log(LogLevel.Full, "Unreadable frame: " + e.Message);
                                            eftEvent.OnEftEvent(FrameReceivedType.FaultyFrameReceived, null);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Log(LogLevel.Full, "Invalid checksum " + Util.BytesToHexString(currentData, 0, currentReadIndex));
                                        eftEvent.OnEftEvent(FrameReceivedType.FaultyFrameReceived, null);
                                    }
                                    // Back to Start after a good or bad frame, so the loop moves
                                    // on to any message after it.
                                    state = Start;
                                }
                                else
                                {
                                    Logger.Log(LogLevel.Full, "checksum not yet read");
                                    // The frame stays in FindEnd with currentReadIndex 0 and is
                                    // kept whole for the next call.
                                    saveForTomorrow = true;
                                }
                            }
                            else
                            {
                                Logger.Log(LogLevel.Full, "end not found");
                                currentSize = TranslateBuffer(currentData, currentReadIndex, currentSize);
                                saveForTomorrow = true;
                            }
                            break;

                        default:
                            Logger.Log(LogLevel.Info, "Invalid case in ProcessRawData.");
                            break;
                    }
                } else {
                    saveForTomorrow = true;
                }

                if (currentReadIndex > 0)
                {
                    Logger.Log(LogLevel.Debug, "Read: " + Util.BytesToHexString(currentData, 0, currentReadIndex));
                }
                
                // Shifts out what this pass consumed; for example currentSize 10 and
                // currentReadIndex 8 leave the last 2 bytes at the front.
                currentSize = TranslateBuffer(currentData, currentReadIndex, currentSize);

            } while (currentSize > 0 && !saveForTomorrow);
        }

        /// <summary>
        /// size is the full frame length from DLE STX through the checksum. For a first frame the
        /// unescaped content loses 4 code bytes, then 4 status bytes only when the fourth code byte
        /// is '1', then 6 length bytes; a continuation frame, or one whose code is unknown, keeps
        /// all its data as content. Any ArgumentException reaches the caller's catch, which reports
        /// a faulty frame.
        /// </summary>
        private Frame CreateFrameFromBuffer(byte[] buffer, int size, bool wasMultipart)
        {
            if (size < MIN_FRAME_SIZE)
            {
                throw new ArgumentException("Frame read was too small.");
            }

            // Bytes 2 to size-5: past DLE STX and before the closing DLE, end byte and two
            // checksum bytes; for an 8-byte frame that is indices 2 and 3.
            byte[] data = CleanData(buffer, 2, size - 4);

            byte[] codeBytes = new byte[4];
            byte[] statusBytes = new byte[4];
            byte[] lengthBytes = new byte[6];
            byte[] endBytes = new byte[2];
            byte[] checkSumBytes = new byte[2];

            int currentReadIndex = 0;

            if (!wasMultipart)
            {
                if (data.Length >= 4 + currentReadIndex)
                {
                    Array.Copy(data, currentReadIndex, codeBytes, 0, 4);
                }
                else
                {
                    throw new ArgumentException("Frame read was too small. Unable to read CODE");
                }

                if (Codes.GetCode(codeBytes) != Code.Unknown)
                {
                    currentReadIndex += 4;
                    if (codeBytes[3] == '1')
                    {
                        if (data.Length >= 4 + currentReadIndex)
                        {
                            Array.Copy(data, currentReadIndex, statusBytes, 0, 4);
                        }
                        else
                        {
                            throw new ArgumentException("Frame read was too small. Unable to read STATUS");
                        }
                        // An unknown status rejects the whole frame, which the caller then answers
                        // as faulty.
                        if (EftStatuses.GetStatus(statusBytes) == EftStatus.Unknown)
                        {
                            throw new ArgumentException("Frame read was too small.");
                        }
                        currentReadIndex += 4;
                    }
                    //This is fine to be 6, since the last character is a blank, the other 5 characters should be the length of the message
                    if (data.Length >= 6 + currentReadIndex)
                    {
                        Array.Copy(data, currentReadIndex, lengthBytes, 0, 6);
                    }
                    else
                    {
                        throw new ArgumentException("Frame read was too small. Unable to read LENGTH");
                    }
                    currentReadIndex += 6;
                }
            }

            byte[] content = new byte[data.Length - currentReadIndex];
            Array.Copy(data, currentReadIndex, content, 0, content.Length);

            // The closing DLE and end byte sit just before the checksum; an ETB end byte marks a
            // multipart part.
            Array.Copy(buffer, size - 2 - 2, endBytes, 0, endBytes.Length);
            Array.Copy(buffer, size - 2, checkSumBytes, 0, endBytes.Length);

            FrameTypeEnding frameTypeEnding = (endBytes[1] == (byte) Frame.ControlCharacters.ETB ? FrameTypeEnding.MultipartBody : FrameTypeEnding.SingleFrame);

            return new Frame(Codes.GetCode(codeBytes), content, EftStatuses.GetStatus(statusBytes), frameTypeEnding, Util.AsciiBytesToInt(lengthBytes));
        }

        /// <summary>
        /// length is the frame length: the CRC is computed over bytes 2 to length-3, the escaped
        /// content plus the closing DLE and end byte, and compared with the two bytes after them.
        /// For an 8-byte frame that is indices 2 to 5 against 6 and 7.
        /// </summary>
        private bool ValidateChecksum(byte[] buffer, int length)
        {
            byte[] checkedBytes = new byte[length - 4];
            Array.Copy(buffer, 2, checkedBytes, 0, checkedBytes.Length);

            byte[] checksumBuffer = new byte[2];
            Array.Copy(buffer, 2 + checkedBytes.Length, checksumBuffer, 0, 2);

            int sentCrc = Crypto.GetCrc(checksumBuffer);
            int generatedCrc = Crypto.Crc(checkedBytes, 0, checkedBytes.Length);

            return sentCrc == generatedCrc;
        }

        /// <summary>
        /// Returns the index of the first byte from patterns that follows an unescaped DLE at or
        /// past startingIndex, or 0 when there is none. A doubled DLE counts as data, so in DLE DLE
        /// ETX the ETX is not matched.
        /// </summary>
        private int FindPattern(byte[] buffer, int bufferSize, int startingIndex, params byte[] patterns)
        {
            bool insideExtendedData = false;
            byte prev = 0;
            for (int i = startingIndex; i < bufferSize; i++)
            {
                byte current = buffer[i];
                if (prev == Constants.DLE)
                {
                    insideExtendedData = !insideExtendedData;

                    if (insideExtendedData)
                    {
                        foreach (byte pattern in patterns)
                        {
                            if (current == pattern)
                            {
                                return i;
                            }
                        }
                        // Only a doubled DLE stays open; an unpaired DLE and its byte are done.
                        insideExtendedData = current == Constants.DLE;
                    }
                }
                prev = current;
            }
            return 0;
        }

        /// <summary>
        /// Moves the bytes after currentReadIndex to the front and returns how many remain; an
        /// index of 0 changes nothing.
        /// </summary>
        private int TranslateBuffer(byte[] buffer, int currentReadIndex, int currentSize)
        {
            if (currentReadIndex == 0)
            {
                return currentSize;
            }

            int newSize = currentSize - currentReadIndex;
            if (newSize == 0)
            {
                return newSize;
            }

            Array.Copy(buffer, currentReadIndex, buffer, 0, newSize);
            return newSize;
        }

        /// <summary>
        /// Copies from start up to, not including, end. A DLE is written and sets escape; a DLE met
        /// while escape is set is dropped and clears it, so a doubled DLE becomes one.
        /// </summary>
        private byte[] CleanData(byte[] escapedData, int start, int end)
        {
            MemoryStream memStream = new MemoryStream();

            bool escape = false;
            for (int i = start; i < end; i++)
            {
                if (escapedData[i] == Constants.DLE)
                {
                    if (escape)
                    {
                        escape = false;
                        continue;
                    }
                    else
                    {
                        escape = true;
                    }
                }
                memStream.WriteByte(escapedData[i]);
            }

            return memStream.ToArray();
        }
    }
}
