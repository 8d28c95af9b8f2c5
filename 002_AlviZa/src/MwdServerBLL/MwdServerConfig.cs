namespace AlviZa.MwdServerBLL
{
    /// <summary>
    /// The server configuration of the older calls (GetServerConfig, GetServerConfigPre); no caller
    /// reads a member of it, the client works with MwdServerConfig2.
    /// </summary>
    public class MwdServerConfig
    {
    }
}
