/*
 * Reassembles framed messages from a stream held as a list of byte chunks, each with its own
 * valid-byte count; this class never adds chunks, they arrive through the public lists. ParseData
 * calls GetNextSequence to find a frame bounded by the StartPacket and StopPacket markers, reads
 * its header with GetDataHeaderInfo, and then either returns the frame's fixed-width UTF-16 rows
 * or consumes a control message, which may set _dataComplete or throw on a FAILED reply. Two
 * ListPosition cursors, shared by all these methods, mark the frame body start and the stop
 * marker. _waitingForData lets a frame whose stop marker has not arrived resume on a later call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;

namespace Garvovex.Connectors.Extractor
{
    /// <summary>
    /// Parsed frame header: rowLen counts UTF-16 characters per row (ParseData doubles it into
    /// bytes), and dataOffset is the byte offset from the frame body start to just past the third
    /// header delimiter.
    /// </summary>
    class HeaderInfo
    {
        public Const.CmdType cmdType;
        public int rowLen;
        public int dataOffset;
    }

    /// <summary>
    /// Cursor into the chunk list: _listIndex picks the chunk and _rowPos is the byte offset within
    /// it.
    /// </summary>
    class ListPosition
    {
        public int _listIndex = 0;
        public int _rowPos = 0;

        public ListPosition()
        { }

        public ListPosition(int listIndex, int rowPos)
        {
            _listIndex = listIndex;
            _rowPos = rowPos;
        }

        public void SetPos(int listIndex, int rowPos)
        {
            _listIndex = listIndex;
            _rowPos = rowPos;
        }

        public void Copy(ListPosition other)
        {
            _listIndex = other._listIndex;
            _rowPos = other._rowPos;
        }

        /// <summary>
        /// Orders positions by chunk first, then by offset; equal positions are not less than each
        /// other, which is what ends the read loops exactly at the stop marker.
        /// </summary>
        public bool IsLessThan(ListPosition other)
        {
            if ((_listIndex == other._listIndex) && (_rowPos < other._rowPos))
                return true;

            if (_listIndex < other._listIndex)
                return true;

            return false;
        }
    }

    class DataPacketList
    {
        /// <summary>
        /// Received chunks, indexed in step with _listOfSizes, whose entry gives how many bytes of
        /// the same-numbered chunk are valid; the scans and copies index both lists with the same
        /// number, so they must stay the same length.
        /// </summary>
        public IList<byte[]> _listOfBytes;
        public IList<int> _listOfSizes;
        /// <summary>
        /// Static, so the logger from the most recent constructor is the one every instance writes
        /// to.
        /// </summary>
        private static ILog _log;
        /// <summary>
        /// _startPos ends up just past a start marker and then past consumed data; _stopPos marks
        /// the first byte of the matching stop marker.
        /// </summary>
        private ListPosition _startPos;
        private ListPosition _stopPos;
        /// <summary>
        /// Set once a TypeGeneric message containing DATACOMPLETE has been consumed; this class
        /// never clears it.
        /// </summary>
        public bool _dataComplete;
        /// <summary>
        /// True while a start marker has been found but not its stop marker; the next
        /// GetNextSequence then skips the start search and runs only the stop search from _stopPos.
        /// </summary>
        public bool _waitingForData;

        public DataPacketList(ILog log)
        {
            _listOfBytes = new List<byte[]>();
            _listOfSizes = new List<int>();
            _log = log ?? LogManager.GetLogger("Log");
            _startPos = new ListPosition();
            _stopPos = new ListPosition();
            _dataComplete = false;
            _waitingForData = false;
        }

        /// <summary>
        /// Consumes frames in order until one carries row data, whose rows it returns; text,
        /// generic and other frames are logged and dropped. It returns an empty list when no
        /// complete frame remains or a header cannot be parsed, and lets the exception from a
        /// FAILED message escape with _startPos already past that frame.
        /// </summary>
        public IList<string> ParseData()
        {
            IList<string> strList = new List<string>();

            // as many packets as possible
            while (GetNextSequence())
            {
                HeaderInfo hdr = GetDataHeaderInfo();
                if (hdr == null)
                {
                    _log.Error("header info: NULL");
                    return strList;
                }

                if (hdr.cmdType == Const.CmdType.TypeSAPData)
                {
                    // remove from buffer .. keep only data
                    TryIncreasePos(ref _startPos, hdr.dataOffset + 2); //+2 means we include last 2 bytes (Unicode !)

                    // Each character takes two bytes: a rowLen of 10 reads 20-byte rows, each
                    // decoded to 9 characters once GetNextStringList drops the last 2 bytes.
                    int bytesCount = hdr.rowLen * 2;

                    // Reads rows up to the stop marker and leaves _startPos after the last row; if
                    // a row step cannot advance, the null it returns is passed back as is.
                    strList = GetNextStringList(bytesCount);

                    return strList;
                }
                else if (hdr.cmdType == Const.CmdType.TypeGeneric)
                {
                    string strMsg = GetSequenceAsString();
                    _log.DebugFormat("Generic message from SrvService: {0}", strMsg);
                    if (strMsg.Contains(Const.Datacomplete))
                    {
                        _log.DebugFormat("DATACOMPLETE found.");
                        _dataComplete = true;
                    }
                }
                else if (hdr.cmdType == Const.CmdType.TypeTextMessage)
                {
                    // handle and evaluate message
                    string strMsg = GetSequenceAsString();

                    // extract TEXT FROM STRING. Strig is: TEXT!#|CodePageID!#|BypassTheFirst12Pkgs!#|EndOfTransmissionFALSE!#|Hello!#|EndOfStream:
                    strMsg = GetPkgTextMessage(strMsg);

                    // Only the field picked by GetPkgTextMessage is checked, and only at its
                    // start; its parse-error text does not start with FAILED, so that case is just
                    // logged.
                    if (strMsg.StartsWith(Const.Failed))
                    {
                        // an error received
                        _log.ErrorFormat("Error received from SrvService: {0}", strMsg);
                        throw new Exception(strMsg);
                    }

                    _log.DebugFormat("Message from SrvService: {0}", strMsg);
                }
                else
                { 
                    // probably a message with an error
                    string strMsg = GetSequenceAsString();
                    // Here the whole frame text is searched, so FAILED anywhere in it raises the
                    // exception.
                    if (strMsg.Contains(Const.Failed))
                    {
                        // an error received
                        _log.ErrorFormat("Error is received from SrvService: {0}", strMsg);
                        throw new Exception(strMsg);
                    }

                    _log.DebugFormat("Message from SrvService: {0}", strMsg);
                }
            }

            return strList;
        }

        #region private functions

        /// <summary>
        /// Returns true when a full frame lies between _startPos and _stopPos. It works on local
        /// copies and writes the cursors back only at set points, so a failed start search leaves
        /// them unchanged. A start marker is matched only when all four bytes sit in one chunk,
        /// while the stop search also catches a marker split across two chunks.
        /// </summary>
        private bool GetNextSequence()
        {
            ListPosition startPos = new ListPosition();
            ListPosition stopPos = new ListPosition();

            startPos.Copy(_startPos);
            stopPos.Copy(_stopPos);
            
            if (!_waitingForData)
            { 
                // find StartCode
                bool bStartFound = false;

                for (int nOneByteArrayIndex = startPos._listIndex; nOneByteArrayIndex < _listOfBytes.Count && !bStartFound; nOneByteArrayIndex++)
                {
                    byte[] OneByteArray = _listOfBytes[nOneByteArrayIndex];
                    int nCountBytesInArray = _listOfSizes[nOneByteArrayIndex];

                    // The bound keeps j + 3 inside the valid bytes. Only the first chunk scanned
                    // starts at the saved offset; later chunks start at 0.
                    for (int nOneByteArrayPos = startPos._rowPos; nOneByteArrayPos < nCountBytesInArray - 3; nOneByteArrayPos++)
                    {
                        if (OneByteArray[nOneByteArrayPos] == Const.StartPacket[0] && OneByteArray[nOneByteArrayPos + 1] == Const.StartPacket[1] && OneByteArray[nOneByteArrayPos + 2] == Const.StartPacket[2] && OneByteArray[nOneByteArrayPos + 3] == Const.StartPacket[3])
                        {
                            // the pattern is found!
                            // we know its position : endex, rowPos
                            _log.InfoFormat("Found StartPacket at listIndex: {0}, rowPos: {1}", nOneByteArrayIndex, nOneByteArrayPos);
                            // If stepping past the marker fails because it ends the last chunk,
                            // the method returns before saving anything, so the next call finds
                            // this marker again.
                            startPos.SetPos(nOneByteArrayIndex, nOneByteArrayPos);

                            // we need to move 4 positions - pattern lenght
                            if (!TryIncreasePos(ref startPos, Const.StartPacket.Length))
                                return false; // reached EOL !!!

                            // Both cursors move to the first body byte, so the stop search begins
                            // right after the start marker.
                            _startPos.Copy(startPos);

                            _stopPos.Copy(startPos);

                            stopPos.Copy(startPos);

                            bStartFound = true;
                            break;
                        }
                    } // end of for - find startPos
                    if (!bStartFound)
                        startPos._rowPos = 0;
                }

                if (!bStartFound)
                    return false; // couldn't find StartPacket code
            } // if not waiting for next data

            // find StopPacket
            bool bStopFound = false;

            // When waiting, the scan restarts from the saved _stopPos, which a failed search
            // leaves on the first body byte, so earlier bytes of the frame are scanned again.
            for (int nOneByteArrayIndex = stopPos._listIndex; nOneByteArrayIndex < _listOfBytes.Count && !bStopFound; nOneByteArrayIndex++)
            {
                byte[] OneByteArray = _listOfBytes[nOneByteArrayIndex];
                int nCountBytesInArray = _listOfSizes[nOneByteArrayIndex];

                for (int nOneByteArrayPos = stopPos._rowPos; nOneByteArrayPos < nCountBytesInArray - 3; nOneByteArrayPos++)
                {
                    if (OneByteArray[nOneByteArrayPos] == Const.StopPacket[0] && OneByteArray[nOneByteArrayPos + 1] == Const.StopPacket[1] && OneByteArray[nOneByteArrayPos + 2] == Const.StopPacket[2] && OneByteArray[nOneByteArrayPos + 3] == Const.StopPacket[3])
                    {
                        // the pattern is found!
                        // we know its position : endex, rowPos
                        _log.InfoFormat("Found *** StopPacket *** at listIndex: {0}, rowPos: {1}", nOneByteArrayIndex, nOneByteArrayPos);
                        bStopFound = true;
                        _waitingForData = false;
                        _stopPos.SetPos(nOneByteArrayIndex, nOneByteArrayPos);
                        break;
                    }
                }
                // By De Morgan this is true when any of the chunk's last three valid bytes equals
                // the marker's first byte, the only places where a marker can start and still run
                // into the next chunk.
                if (!bStopFound && nCountBytesInArray >= 3 && (   !(OneByteArray[nCountBytesInArray - 3] != Const.StopPacket[0] && OneByteArray[nCountBytesInArray - 3 + 1] != Const.StopPacket[0])
                    || (OneByteArray[nCountBytesInArray - 1] == Const.StopPacket[0])))
                {
                    // check end of buffer as well - in case the bytes aren't in same buf
                    int nOneBytePos = nCountBytesInArray - 3; 
                    // On a match nOneBytePos is moved onto the marker start, so _stopPos points
                    // into the chunk where the marker begins.
                    if (CheckEndOfBufValues(nOneByteArrayIndex, ref nOneBytePos))
                    {
                        // the pattern is found!
                        // we know its position : endex, rowPos
                        _log.InfoFormat("Found *** StopPacket *** end of Buf, at listIndex: {0}, rowPos: {1}", nOneByteArrayIndex, nOneBytePos);
                        bStopFound = true;
                        _waitingForData = false;
                        _stopPos.SetPos(nOneByteArrayIndex, nOneBytePos);
                    }
                }

                if (!bStopFound)
                    stopPos._rowPos = 0;
            }

            // No stop marker yet, so _startPos stays on the body start for the next call.
            if (!bStopFound)
            {
                _log.Info("WaitingForData : true");
                _waitingForData = true;
                return false; // couldn't find EndPacket code
            }

            return true;
        }

        /// <summary>
        /// Reads up to 150 bytes from _startPos, zero-filled past the data, and splits fields at
        /// each byte equal to the first delimiter byte, decoding each field as UTF-16. The first
        /// field is the command type; only TypeSAPData goes on to read the row length from the
        /// second field and to skip the third, whose value is not used. int.Parse throws
        /// FormatException on a field that is not a number.
        /// </summary>
        private HeaderInfo GetDataHeaderInfo()
        {
            HeaderInfo hdr = new HeaderInfo();

            int nBytesCount = 150; // just the first part of byte - no complete conversion to string
            byte[] myBytes = PopulateBuf(_startPos, nBytesCount);
            if (myBytes == null)
                return null;

            int nDelimPos = Array.IndexOf(myBytes, Const.ByteDelim[0]);
            if (nDelimPos < 0)
                return null; // not found

            string strValue = Encoding.Unicode.GetString(myBytes, 0, nDelimPos);
            hdr.cmdType = (Const.CmdType)int.Parse(strValue);
            if (hdr.cmdType != Const.CmdType.TypeSAPData)
                return hdr; // we need to continue from here - this is logging or error event

            // we keep on parsing
            nDelimPos += Const.ByteDelim.Length;
            // The search resumes past the whole delimiter, since only its first byte was matched.
            int nDelimPos2 = Array.IndexOf(myBytes, Const.ByteDelim[0], nDelimPos);
            if (nDelimPos2 < 0)
                return null; // not found

            strValue = Encoding.Unicode.GetString(myBytes, nDelimPos, nDelimPos2 - nDelimPos);
            hdr.rowLen = int.Parse(strValue);

            // get offset of data in the stream
            nDelimPos2 += Const.ByteDelim.Length;
            int nDelimPos3 = Array.IndexOf(myBytes, Const.ByteDelim[0], nDelimPos2);
            if (nDelimPos3 < 0)
                return null; // not found

            nDelimPos3 += Const.ByteDelim.Length;

            // we remove info on size, code etc .. and move just after it
            hdr.dataOffset = nDelimPos3;

            return hdr;
        }

        /// <summary>
        /// Copies count-byte rows from _startPos while the cursor is before _stopPos and decodes
        /// each without its last 2 bytes. On success _startPos moves past the last row; it is left
        /// unchanged when null is returned.
        /// </summary>
        private IList<string> GetNextStringList(int count)
        {
            IList<string> strList = new List<string>();

            ListPosition startPos = new ListPosition();
            startPos.Copy(_startPos);

            while (startPos.IsLessThan(_stopPos))
            {
                // we need to get only count bytes
                byte[] myBytes = PopulateBuf(startPos, count);
                
                 // may be converted as simple string
                string strRes = Encoding.Unicode.GetString(myBytes, 0, count - 2); //-2 means we remove the last 2 bytes (Unicode !)

                // add next string to list
                strList.Add(strRes);

                if (!TryIncreasePos(ref startPos, count))
                    return null; // should never finish with end !
            }

            _startPos.Copy(startPos);

            return strList;
        }

        /// <summary>
        /// Measures the frame body by stepping one byte at a time from _startPos to _stopPos,
        /// decodes it as UTF-16 and moves _startPos past the stop marker. If that marker ends the
        /// last chunk, the step fails and _startPos stays on it, so the next start search scans
        /// from there.
        /// </summary>
        private string GetSequenceAsString()
        {
            int lenOfString = 0;
            ListPosition tempPos = new ListPosition();
            tempPos.Copy(_startPos);

            while (tempPos.IsLessThan(_stopPos))
            {
                lenOfString++;
                TryIncreasePos(ref tempPos, 1);
            }

            byte[] myBytes = PopulateBuf(_startPos, lenOfString);
           
            // lets remove this sequence 
            _startPos.Copy(_stopPos);

            TryIncreasePos(ref _startPos, Const.StopPacket.Length);

            return Encoding.Unicode.GetString(myBytes, 0, lenOfString); 
        }

        /// <summary>
        /// Moves pos forward rowStep bytes, carrying into later chunks, and a position must stay
        /// strictly below its chunk's valid size. With sizes 10 and 10, stepping 5 from (0, 8)
        /// carries 3 into (1, 3), and stepping 2 lands on (1, 0). It returns false and leaves pos
        /// untouched when the step would reach or pass the end of the last chunk; a step of zero or
        /// less succeeds without moving.
        /// </summary>
        private bool TryIncreasePos(ref ListPosition pos, int rowStep)
        {
            int nCurrRowPos = pos._rowPos;
            int nCurrListIndex = pos._listIndex;

            while (rowStep > 0)
            {
                if (nCurrRowPos + rowStep < _listOfSizes[nCurrListIndex])
                {
                    nCurrRowPos += rowStep;
                    rowStep = 0;
                }
                else // we need to go to next list position
                {
                    if (nCurrListIndex + 1 < _listOfBytes.Count)
                    {
                        rowStep = (nCurrRowPos + rowStep - _listOfSizes[nCurrListIndex]);
                        nCurrRowPos = 0;
                        nCurrListIndex++;
                        continue;
                    }
                    else
                        break;
                }
            }

            if (rowStep > 0)
                return false; // did not succeed moving pos

            // all looks fine
            pos._rowPos = nCurrRowPos;
            pos._listIndex = nCurrListIndex;
            return true;
        }

        /// <summary>
        /// Copies up to count bytes from pos across chunks; if the data runs out first, the rest of
        /// the array stays zero, so the result always has count bytes.
        /// </summary>
        private byte[] PopulateBuf(ListPosition pos, int count)
        {
            ListPosition tempPos = new ListPosition();
            tempPos.Copy(pos);
            
            byte[] myBytes = new byte[count];

            int b = 0;

            for (int i = tempPos._listIndex; i < _listOfBytes.Count && b < count; i++)
            {
                byte[] workBuf = _listOfBytes[i];
                int nBufSize = _listOfSizes[i];

                for (int j = tempPos._rowPos; j < nBufSize && b < count; j++)
                {
                    myBytes[b] = workBuf[j];
                    b++;
                }

                tempPos._rowPos = 0;
            }

            return myBytes;
        }

        // only up to 3 bytes
        private bool CheckEndOfBufValues(int listIndex, ref int rowPos)
        {
            // The six bytes read are this chunk's last three and the next chunk's first three, so
            // a next chunk with at least 3 valid bytes is required; offsets 0 to 2 cover every way
            // the four-byte marker can split.
            if (listIndex + 1 >= _listOfBytes.Count) // the last list reached end
                return false;

            if (_listOfSizes[listIndex + 1] < 3)
                return false;

            ListPosition pos = new ListPosition(listIndex, rowPos);
            byte[] myBytes = PopulateBuf(pos, 6); // some quick work - shouldn't be more

            bool bFound = false;
            for (int j = 0; j < 3; j++)
            {
                if (myBytes[j] == Const.StopPacket[0] && myBytes[j + 1] == Const.StopPacket[1] && myBytes[j + 2] == Const.StopPacket[2] && myBytes[j + 3] == Const.StopPacket[3])
                {
                    bFound = true;
                    // rowPos becomes the offset of the marker start within the chunk.
                    rowPos += j;
                    break;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Splits on Const.Delim, keeping empty fields, and returns the third field; with fewer
        /// than four fields it returns a fixed error text instead.
        /// </summary>
        private string GetPkgTextMessage(string str)
        {
            // strMsg format : Text!#|CodePageID(1732)!#|BypassTheFirst12Pkgs!#|EndOfTransmissionBoolean!#|HelloWorld!#|EndOfStream: 
            string[] strArr = str.Split(new string[] { Const.Delim }, StringSplitOptions.None);
            
            if (strArr.Length < 4)
                return "Error when parsing text message";

            return strArr[2];
        }

        #endregion
    }
}
