/*
 * Runs the Modbus device stand-in until Ctrl+C. MODBUS_ADDRESS (default 127.0.0.1),
 * MODBUS_TCP_PORT (1502) and MODBUS_UDP_PORT (8899) choose where it listens; 0 takes a free port.
 */
using System;
using System.Threading;

namespace ModbusStandIn
{
  public static class Program
  {
    static string setting(string name, string fallback)
    {
      var value = Environment.GetEnvironmentVariable(name);
      return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    public static void Main()
    {
      var address = setting("MODBUS_ADDRESS", "127.0.0.1");
      using (var device = new ModbusDevice(address, int.Parse(setting("MODBUS_TCP_PORT", "1502")), int.Parse(setting("MODBUS_UDP_PORT", "8899"))))
      {
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
        device.Start();
        Console.WriteLine($"Modbus stand-in: TCP {address}:{device.TcpPort}, RTU over UDP {address}:{device.UdpPort}, {ModbusDevice.Size} of each table");
        stop.Wait();
      }
    }
  }
}
