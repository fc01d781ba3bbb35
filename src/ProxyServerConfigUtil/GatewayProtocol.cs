namespace ProxyServerConfigUtil
{
    /// <summary>
    /// Values filled by ReadGatewayProtocol for one protocol of the Gateway Server.
    /// </summary>
    public class GatewayProtocol
    {
        public bool Enabled;
        public ushort Port;
        public int ServerAccessMode;
        public int ServerAccessModeHost;
        public string ServerRestrictions;
        public string ServerRestrictionsHost;
    }
}
