/*
 * Holds one option flag: whether the connect dialog supports licensing.
 */
namespace Garvovex.Connectors.SDK.Common.Windows
{
    public class ConnectDialogOptions
    {
        public bool SupportsLicensing
        {
            get;
            set;
        }
    }
}
