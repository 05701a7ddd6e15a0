// STAND-IN: this file stands in for the licence-file parser and its licence server, which can't be had here.
// It refuses every licence file and every request for one from the net; no input, setting or date makes it
// accept one, so the licence check that uses it never passes.
using System.Collections.Generic;

namespace Garvovex.Sense.LEF
{
    public class QSLEFParser : IQSLEFParser
    {
        public bool ParseLEF(string lefFile)
        {
            return false;
        }

        public bool IsSerialOk(string serial)
        {
            return false;
        }

        public bool IsBlacklisted()
        {
            return true;
        }

        public int GetFeatureCount
        {
            get { return 0; }
        }

        public LEFFeature GetFeature(int ix)
        {
            return null;
        }

        public LEFFeature GetFeature(string name)
        {
            return null;
        }

        public List<LEFFeature> GetFeatures(string name)
        {
            return new List<LEFFeature>();
        }

        public string GetLEFFromNet(string serial, string version, string authName, string authOrg)
        {
            return null;
        }
    }
}
