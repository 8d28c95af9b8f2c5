/*
 * Builds and wires the whole server layer from a client, session, version, configuration and
 * virtual drive events. The constructor first creates the shared server object, then the event
 * holder and dispatcher, and finally the Api. The Api needs all three, so it must come last.
 * Callers reach operations through Api and listen through the exposed events.
 */
using System.Collections.Concurrent;
using AlviZa.HttpClientBLL;
using AlviZa.LogServiceBLL;
using AlviZa.SoldaToServerBLL.Events.Models;
using AlviZa.VirtualDriveBLL;
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveEventDispatcherFeature;
using AlviZa.WindowsApi.Types;

namespace AlviZa.SoldaToServerBLL
{
  using System;

  public class SoldaToServerService
  {
    private SoldaToServer _raltezaServer;
    
    public SoldaToServerEvents SoldaToServerEvents { get; }
    
    public VirtualDriveEventDispatcher VirtualDriveEventDispatcher { get; }

    /// <summary>
    /// Adding or removing a handler here acts directly on the dispatcher's event, so subscribing
    /// here or on the exposed dispatcher property has the same effect.
    /// </summary>
    public event OnVirtualDriveEvent VirtualDriveEventDispatched
    {
      add
      {
        VirtualDriveEventDispatcher.VirtualDriveEventDispatched += value;
      }
      remove
      {
        VirtualDriveEventDispatcher.VirtualDriveEventDispatched -= value;
      }
    }
    
    public Api Api { get; }
    
    private SoldaToServerService(
      RaltezaHttpClient raltezaHttpClient,
      string sessionId,
      Version serverVersion,
      SoldaToServerConfiguration soldaToServerConfiguration,
      VirtualDriveEvents virtualDriveEvents)
    {
      _raltezaServer = SoldaToServer.Create(raltezaHttpClient, sessionId, serverVersion, soldaToServerConfiguration, virtualDriveEvents);
      SoldaToServerEvents = new SoldaToServerEvents();
      VirtualDriveEventDispatcher = new VirtualDriveEventDispatcher();
      Api = new Api(_raltezaServer, SoldaToServerEvents, VirtualDriveEventDispatcher);
    }
    
    public static SoldaToServerService Create(
      RaltezaHttpClient raltezaHttpClient,
      string sessionId,
      Version serverVersion,
      SoldaToServerConfiguration soldaToServerConfiguration,
      VirtualDriveEvents virtualDriveEvents
      )
    {
      return new SoldaToServerService(raltezaHttpClient, sessionId, serverVersion, soldaToServerConfiguration, virtualDriveEvents);
    }
  }
}
