/*
 * A short use of the support library: a Modbus master over TCP and over RTU-in-UDP, the AES-ECB
 * helper and the Crestron Home version.
 *
 *   dotnet run --project stubs/Modbus &
 *   dotnet run --project examples/Support -- [host 127.0.0.1] [tcpPort 1502] [udpPort 8899]
 *       [aesKey 0123456789abcdef] [text "Hello"]
 */
using System;
using System.Linq;
using System.Text;
using SOLNOTEC.License;
using SOLNOTEC.Support;

namespace SupportExample
{
    /// <summary>
    /// Runs each support helper once and prints the results. Main returns 1 only when a Modbus
    /// connection fails, and that stops the run before the AES and version steps.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Arguments are positional rather than named; int.Parse throws when a port is not a
            // number.
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int tcpPort = args.Length > 1 ? int.Parse(args[1]) : 1502;
            int udpPort = args.Length > 2 ? int.Parse(args[2]) : 8899;
            // The key is the ASCII bytes of the argument; the 16-character default gives a 16-byte
            // key.
            byte[] key = Encoding.ASCII.GetBytes(args.Length > 3 ? args[3] : "0123456789abcdef");
            string text = args.Length > 4 ? args[4] : "Hello";

            using (var modbus = new SOLNOTECModbus())
            {
                // TCP first, then UDP, on the same instance, disconnecting after each pass.
                foreach (bool udp in new[] { false, true })
                {
                    if (!(udp ? modbus.ConnectUdp(host, udpPort) : modbus.Connect(host, tcpPort)))
                    {
                        Console.WriteLine($"{(udp ? "UDP" : "TCP")} connect failed: {modbus.lastError}");
                        return 1;
                    }
                    Console.WriteLine(udp ? "Modbus RTU over UDP" : "Modbus TCP");
                    Exercise(modbus, text);
                    modbus.Disconnect();
                }
            }

            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] cipher = SOLNOTECAesEcb.encrypt(key, plain);
            Console.WriteLine($"AES-ECB {text} -> {BitConverter.ToString(cipher)} -> {Encoding.UTF8.GetString(SOLNOTECAesEcb.decrypt(key, cipher))}");
            // A zero-filled single 16-byte AES block holding at most the first 16 bytes of the
            // text, for the unpadded call; the zeros are trimmed again after decrypting.
            byte[] block = new byte[16];
            Array.Copy(plain, block, Math.Min(plain.Length, 16));
            byte[] raw = SOLNOTECAesEcb.encrypt(key, block, false);
            Console.WriteLine($"AES-ECB no padding -> {BitConverter.ToString(raw)} -> {Encoding.UTF8.GetString(SOLNOTECAesEcb.decrypt(key, raw, false)).TrimEnd('\0')}");

            string version = SOLNOTECHomeVersion.version();
            // An empty version prints as unknown.
            Console.WriteLine($"Crestron Home version: {(version.Length > 0 ? version : "unknown")}");
            return 0;
        }

        static void Exercise(SOLNOTECModbus modbus, string text)
        {
            // Unit 1 throughout. A failed read gives null, and ?[0] then prints an empty value.
            modbus.WriteCoil(1, 1, true);
            Console.WriteLine($"  coil 1: {modbus.ReadCoils(1, 1, 1)?[0]}");

            modbus.WriteSingle(1, 10, 1234);
            Console.WriteLine($"  register 10: {modbus.ReadHolding(1, 10, 1)?[0]}");

            // int16 -5, uint32 70000, float32 27.5, scale factor value 273 with sf -1, then text.
            uint f = BitConverter.ToUInt32(BitConverter.GetBytes(27.5f), 0);
            byte[] t = Encoding.ASCII.GetBytes(text.PadRight(8, '\0').Substring(0, 8));
            // The register layout, with worked numbers: -5 is stored as 65531. 70000 is 1 × 65536
            // + 4464, so it takes two registers, high word first. The float's bits are split into
            // a high and a low word. 273 is followed by its scale factor -1, stored as 65535.
            // Eight text bytes follow, NUL-padded or cut, packed two per register with the high
            // byte first.
            ushort[] values = new ushort[] { unchecked((ushort)(short)-5), 1, 4464, (ushort)(f >> 16), (ushort)f, 273, unchecked((ushort)(short)-1) }
                .Concat(Enumerable.Range(0, 4).Select(i => (ushort)(t[2 * i] << 8 | t[2 * i + 1]))).ToArray();
            modbus.WriteMultiple(1, 20, values);
            ushort[] r = modbus.ReadHolding(1, 20, values.Length);
            if (r == null)
            {
                Console.WriteLine($"  read failed: {modbus.lastError}");
                return;
            }
            // Offsets match the layout: int16 at 0, uint32 at 1-2, float32 at 3-4, value at 5,
            // factor at 6, and four text registers from 7.
            Console.WriteLine($"  int16 {SOLNOTECModbus.int16(r, 0)}, uint32 {SOLNOTECModbus.uint32(r, 1)}, float32 {SOLNOTECModbus.float32(r, 3)}, " +
                $"scaled {SOLNOTECModbus.scaled(r[5], SOLNOTECModbus.int16(r, 6))}, text \"{SOLNOTECModbus.text(r, 7, 4)}\"");

            // Past the device's registers: the device answers with an exception.
            Console.WriteLine($"  register 200: {(modbus.ReadHolding(1, 200, 1) == null ? $"{modbus.lastError} (exception {modbus.lastException})" : "read")}");
        }
    }
}
