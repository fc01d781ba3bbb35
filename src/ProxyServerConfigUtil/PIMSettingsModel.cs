/*
 * Plain holder for the PIM URL settings and trusted-device list string that DatabaseHelper reads
 * from the farm database.
 */
namespace ProxyServerConfigUtil
{
    public class PIMSettingsModel
    {
        public string WebConsoleRootInternal;
        public string WebConsoleRootExternal;
        public string IdentityManagerRoot;

        public string TrustedDeviceList;
    }

}
