/*
 * Plain holder for one selection condition: field name, sign, option, and low and high values.
 */
namespace Garvovex.Connectors.Extractor
{
    public class Conditions
    {
        public string FieldName { get; set; }
        public string Sign { get; set; }
        public string Option { get; set; }
        public string Low { get; set; }
        public string High { get; set; }
    }
}
