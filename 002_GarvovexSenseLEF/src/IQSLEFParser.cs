/*
 * Declares a contract for parsing LEF input, checking a serial and blacklist status, and reading
 * features by index or name.
 */
using System.Collections.Generic;

namespace Garvovex.Sense.LEF
{
    public interface IQSLEFParser
    {
        bool ParseLEF(string lefFile);
        bool IsSerialOk(string serial);
        bool IsBlacklisted();
        int GetFeatureCount{ get; }
        LEFFeature GetFeature(int ix);
        LEFFeature GetFeature(string name);
        List<LEFFeature> GetFeatures(string name);
        string GetLEFFromNet(string serial, string version, string authName,string authOrg);
    }
}
