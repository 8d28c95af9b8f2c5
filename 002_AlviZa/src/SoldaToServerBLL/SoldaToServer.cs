/*
 * Holds the connection state that every call object shares: client, session id, server version,
 * configuration and virtual drive events. Capability flags are worked out once from the version at
 * construction. Compression support is the exception: it is read live from the configuration, so a
 * later change to that setting takes effect.
 */
using System;
using AlviZa.HttpClientBLL;
using AlviZa.VirtualDriveBLL;

namespace AlviZa.SoldaToServerBLL
{
  public class SoldaToServer
  {
    public RaltezaHttpClient Client { get; }
    
    public string SessionId { get; }
  
    public Version ServerVersion { get; }
    
    public bool SupportsCompression => ServerConfig.SupportsCompression;
  
    public bool SupportsChunkUploadRetries { get; }
  
    public bool SupportsUploadCancellation { get; }
    
    public bool SupportsAsyncWrite { get; }
    
    public SoldaToServerConfiguration ServerConfig { get; }
    
    public VirtualDriveEvents VirtualDriveEvents;

    private SoldaToServer(
      RaltezaHttpClient raltezaHttpClient,
      string sessionId,
      Version serverVersion,
      SoldaToServerConfiguration serverConfiguration,
      VirtualDriveEvents virtualDriveEvents)
    {
      Client = raltezaHttpClient;
      SessionId = sessionId;
      ServerVersion = serverVersion;
      ServerConfig = serverConfiguration;
      SupportsChunkUploadRetries = ServerVersion >= new Version("7.0.0.262");
      SupportsUploadCancellation =
        ServerVersion >= new Version("7.1.0.5") ||
        ((ServerVersion.Major == 7 && ServerVersion.Minor == 0) && ServerVersion >= new Version("7.0.1.13"));
      SupportsAsyncWrite = 
        ServerVersion >= new Version("7.1.0.9") ||
        ((ServerVersion.Major == 7 && ServerVersion.Minor == 0) && ServerVersion >= new Version("7.0.1.47"));
      VirtualDriveEvents = virtualDriveEvents;
    }

    public static SoldaToServer Create(
      RaltezaHttpClient raltezaHttpClient,
      string sessionId,
      Version serverVersion,
      SoldaToServerConfiguration serverConfiguration,
      VirtualDriveEvents virtualDriveEvents)
    {
      return new SoldaToServer(raltezaHttpClient, sessionId, serverVersion, serverConfiguration, virtualDriveEvents);
    }
    
  }
}
