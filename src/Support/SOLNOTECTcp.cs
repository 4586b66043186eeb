/*
 * A TCP client: Link connects to host and port (waiting up to connectTimeout seconds when wait is
 * set), a reader thread hands every chunk received to onRx, TxSend writes bytes. With
 * autoReconnect it links again after the server closes the connection.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECTcp : IDisposable
  {
    public bool autoReconnect;
    public bool traceRx;
    /// <summary>Seconds a connect may take.</summary>
    public int connectTimeout = 5;
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<byte[]> onRx;
    public Action<Exception> onInvalidAddress;

    private readonly object padlock = new object();
    private TcpClient client;
    private string host;
    private int port;
    /// <summary>
    /// Set by Link and cleared by UnLink; connect and read check it so that a connect finishing
    /// after UnLink is dropped and no reconnect follows.
    /// </summary>
    private volatile bool linked;

    public bool isConnected { get { lock (padlock) return client != null && client.Connected; } }

    public bool Link(string host, int port, bool wait)
    {
      onConsole?.Invoke("SOLNOTECTcp.Link " + host + ":" + port);
      this.host = host;
      this.port = port;
      linked = true;
      if (!wait)
      {
        // Without wait, Link returns true at once and the outcome of the connect is not reported.
        new Thread(() => connect()) { IsBackground = true, Name = "SOLNOTECTcp connect" }.Start();
        return true;
      }
      return connect();
    }

    private bool connect()
    {
      var next = new TcpClient { NoDelay = true };
      try
      {
        // Waits connectTimeout seconds but at least one, so 0 still waits 1 s; a timed-out attempt
        // is disposed and gives false.
        if (!next.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(Math.Max(1, connectTimeout))))
        {
          next.Dispose();
          return false;
        }
      }
      catch (AggregateException ex) when (ex.InnerException is SocketException s && (s.SocketErrorCode == SocketError.HostNotFound || s.SocketErrorCode == SocketError.NoData))
      {
        next.Dispose();
        // A host name that cannot be resolved goes to onInvalidAddress instead of onException.
        onInvalidAddress?.Invoke(s);
        return false;
      }
      catch (Exception ex)
      {
        next.Dispose();
        onException?.Invoke("SOLNOTECTcp.connect", ex);
        return false;
      }
      lock (padlock)
      {
        // UnLink may have run while this connect was waiting, so the new connection is discarded.
        if (!linked) { next.Dispose(); return false; }
        client?.Dispose();
        client = next;
      }
      // Each connection gets its own reader, which is handed that client.
      new Thread(() => read(next)) { IsBackground = true, Name = "SOLNOTECTcp rx" }.Start();
      return true;
    }

    private void read(TcpClient from)
    {
      var buffer = new byte[4096];
      try
      {
        var stream = from.GetStream();
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
          // The chunk is copied because the next Read reuses buffer.
          var chunk = new byte[count];
          Array.Copy(buffer, chunk, count);
          if (traceRx) onConsole?.Invoke("SOLNOTECTcp.rx " + SOLNOTECCopy.ToHex(chunk, true, " "));
          onRx?.Invoke(chunk);
        }
      }
      catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
      lock (padlock)
      {
        // The reader of a replaced or unlinked client leaves without touching the current one.
        if (client != from) return;
        client.Dispose();
        client = null;
      }
      // The reconnect runs on this reader thread once; if it fails, nothing retries.
      if (autoReconnect && linked) connect();
    }

    public bool TxSend(byte[] data)
    {
      try
      {
        TcpClient to;
        lock (padlock) to = client;
        // Not connected gives false without raising onException.
        if (to == null || !to.Connected) return false;
        to.GetStream().Write(data, 0, data.Length);
        return true;
      }
      catch (Exception ex)
      {
        onException?.Invoke("SOLNOTECTcp.TxSend", ex);
        return false;
      }
    }

    public void UnLink()
    {
      lock (padlock)
      {
        linked = false;
        client?.Dispose();
        client = null;
      }
    }

    public void Dispose()
    {
      UnLink();
    }
  }
}
