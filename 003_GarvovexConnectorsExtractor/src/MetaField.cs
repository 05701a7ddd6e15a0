/*
 * Plain value record of a field's name, type, start index and length.
 */
namespace Garvovex.Connectors.Extractor
{
    internal struct MetaField
    {
        public string _fieldName;
        public string _type;
        public int _startIndex;
        public int _length;
    };
}
