/*
 * Reads raw bytes from a network stream into a DataPacketList and returns the strings that list
 * parses from them. Each GetNextBatch call parses what was buffered earlier before reading, so
 * bytes read during a call are parsed on a later call. The caller repeats calls until dataComplete
 * is set.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using log4net;

namespace Garvovex.Connectors.Extractor {
    class SapDataHandler {
        private readonly NetworkStream _dataStream;
        /// <summary>
        /// Static, so every instance shares it and each constructor overwrites it.
        /// </summary>
        private static ILog _log;

        private readonly DataPacketList _dataPacketList;
        public SapDataHandler(NetworkStream ns, ILog log = null) {
            _dataStream = ns;
            _log = log ?? LogManager.GetLogger("Log");
            _dataPacketList = new DataPacketList(_log);
        }

        public IList<string> GetNextBatch(ref bool dataComplete, int timeoutValue) {
            
            var listOfStrings = _dataPacketList.ParseData();
            if (_dataPacketList._dataComplete) {
                dataComplete = true;
                return listOfStrings;
            } else if (!_dataPacketList._waitingForData && listOfStrings.Count > 0) {
                return listOfStrings;
            }
            // The already parsed strings are returned after reading, possibly as an empty list.
            ReceiveData(_dataStream, timeoutValue);
            return listOfStrings;
        }

        private void ReceiveData(System.Net.Sockets.NetworkStream stream, int timeoutValue) {
            //dataobjects will always be bigger or equal to the length Received
            //-> no problems with overflow
            do {
                const int dataLength = Const.ReceiveBufferSize;
                var dataObject = new byte[dataLength];
                // timeoutValue is in seconds and ReadTimeout in milliseconds.
                stream.ReadTimeout = timeoutValue * 1000;
                var bytesReceived = stream.Read(dataObject, 0, dataObject.Length);
                if (bytesReceived > 0) {
                    // Each buffer is stored at full size, and its byte count goes into the
                    // parallel size list so the parser knows how many bytes in it are valid.
                    _dataPacketList._listOfBytes.Add(dataObject);
                    _dataPacketList._listOfSizes.Add(bytesReceived);
                }
            } while (stream.DataAvailable);
        }
    }
}
