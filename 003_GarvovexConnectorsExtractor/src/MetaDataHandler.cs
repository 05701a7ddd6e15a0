/*
 * Parses a metadata string, split on "!#|", into a list of field descriptors, each holding a type,
 * a name, a start offset and a length within a fixed-width data row. InitIndexList must succeed
 * before the other methods are used, because they all index that list by position. GetData uses a
 * descriptor to cut one field out of a row with Substring. A text-message command instead yields
 * an error text and false.
 */
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.Extractor {
    class MetaDataHandler {
        private readonly List<MetaField> _indexList;
        private readonly string _metaData;
        /// <summary>
        /// End offset of the last parsed field; stays zero until InitIndexList succeeds.
        /// </summary>
        private int _rowLength;

        public MetaDataHandler(string metaData) {
            _indexList = new List<MetaField>();
            _metaData = metaData;
        }

        public int Size() {
            return _indexList.Count;
        }

        public int RowLength() {
            return _rowLength;
        }

        public bool InitIndexList(ref string errorMsg) {
            // Part 0 is the command type and part 1 the metadata kind; the remaining layout
            // depends on that kind.
            var metaDataParsed = _metaData.Split(new string[] {"!#|"}, System.StringSplitOptions.None);
            if (metaDataParsed.Length > 4 && int.Parse(metaDataParsed[0]) == (int)Const.CmdType.TypeGeneric) {
                //normal metadata
                if (metaDataParsed[1] == "METADATA") {
                    // Part 3 is the field count, and each field takes four parts from index 4
                    // (type, name, start, length), so with two fields they are parts 4–7 and 8–11.
                    var size = int.Parse(metaDataParsed[3]);
                    const int mainmeta = 4;
                    const int fieldnameOffset = 1;
                    const int startindexOffset = 2;
                    const int lengthOffset = 3;

                    for (var i = 0; i < size; i++) {
                        var field = new MetaField {
                            _type = metaDataParsed[mainmeta + i*4],
                            _fieldName = metaDataParsed[mainmeta + fieldnameOffset + i*4],
                            _startIndex = int.Parse(metaDataParsed[mainmeta + startindexOffset + i*4]),
                            _length = int.Parse(metaDataParsed[mainmeta + lengthOffset + i*4])
                        };
                        _indexList.Add(field);
                    }
                    // The row length is the last field's start plus its length, so a last field at
                    // 40 with length 10 gives 50.
                    _rowLength = _indexList[_indexList.Count - 1]._startIndex + _indexList[_indexList.Count - 1]._length;
                    return true;
                }
                //hierarchy metadata
                if (metaDataParsed[1] == "HIERMETADATA") {
                    const int mainmeta = 2;
                    const int fieldnameOffset = 1;
                    const int startindexOffset = 2;
                    const int lengthOffset = 3;
                    const string endofstring = "ENDOFSTRING";
                    // Part 4 is subtracted from every start offset; it is also the first field's
                    // start, so that field begins at 0, and with part 4 at 100 a start of 130
                    // becomes 30.
                    var maxLength = int.Parse(metaDataParsed[4]);
                    var length = metaDataParsed.Length;
                    // Groups of four begin at part 2, and the loop stops while fewer than five
                    // parts remain after the group start.
                    for (var i = mainmeta; i < length - 4; i = i + 4) {
                        var field = new MetaField {
                            _type = metaDataParsed[i],
                            _fieldName = metaDataParsed[i + fieldnameOffset]
                        };
                        // The name is checked before any number is parsed, so the terminator
                        // group's start and length are never read.
                        if (field._fieldName == endofstring) {
                            break;
                        }
                        field._startIndex = int.Parse(metaDataParsed[i + startindexOffset]) - maxLength;
                        field._length = int.Parse(metaDataParsed[i + lengthOffset]);
                        _indexList.Add(field);
                    }
                    _rowLength = _indexList[_indexList.Count - 1]._startIndex + _indexList[_indexList.Count - 1]._length;
                    return true;
                }
            }
            //something went wrong
            else if (metaDataParsed.Length > 2 && int.Parse(metaDataParsed[0]) == (int)Const.CmdType.TypeTextMessage) {
                if (metaDataParsed[2].Length > 0) {
                    errorMsg = metaDataParsed[2];
                }
            }
            return false;
        }

        public string GetType(int index) {
            return _indexList[index]._type;
        }

        public string GetData(int index, string dataRow) {
            var startIndex = _indexList[index]._startIndex;
            var length = _indexList[index]._length;
            // Substring throws if the row is shorter than start plus length.
            return dataRow.Substring(startIndex, length);
        }

        public FieldInfo GetFieldInfo(int index) {
            return new FieldInfo(_indexList[index]._fieldName, "", GetType(index), null);
        }

        public MetaField GetMetaField(int index) {
            return _indexList[index];
        }
    }
}
