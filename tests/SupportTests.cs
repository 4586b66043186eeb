/*
 * Unit tests for support helpers that need no TV. They cover a Modbus master talking to a local
 * ModbusDevice over TCP and over UDP, RTU framing with its CRC, AES in ECB mode with and without
 * PKCS7 padding, a debug switch driven by a flag file, and reading the controller version from an
 * environment variable. Each test builds what it needs and asserts on exact values.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ModbusStandIn;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class SupportTests
	{
		/// <summary>
		/// Up to 50 polls of 100 ms, about 5 s.
		/// </summary>
		static bool until(Func<bool> condition) => HostTests.until(condition, 50);

		[Fact]
		public void ModbusMasterReadsAndWritesOverTcpAndRtuInUdp()
		{
			using var device = new ModbusDevice("127.0.0.1", 0, 0);
			device.Start();
			using var modbus = new SOLNOTECModbus();
			foreach (var udp in new[] { false, true })
			{
				// The same steps run once over TCP and once over UDP, and lastError becomes the
				// assertion message when connecting fails.
				Assert.True(udp ? modbus.ConnectUdp("127.0.0.1", device.UdpPort) : modbus.Connect("127.0.0.1", device.TcpPort), modbus.lastError);
				Assert.True(modbus.WriteMultiple(1, 20, new ushort[] { 0xFFFB, 1, 4464 }));
				Assert.Equal(new ushort[] { 0xFFFB, 1, 4464 }, modbus.ReadHolding(1, 20, 3));
				// The coil gets true on the TCP pass and false on the UDP pass, so the second pass
				// shows that a write changes it rather than a leftover value being read.
				Assert.True(modbus.WriteCoil(1, 3, !udp));
				Assert.Equal(!udp, modbus.ReadCoils(1, 3, 1)[0]);
				// The device refuses a read at ModbusDevice.Size: ReadHolding returns null and
				// lastException holds Modbus exception code 2, illegal data address.
				Assert.Null(modbus.ReadHolding(1, ModbusDevice.Size, 1));
				Assert.Equal(2, modbus.lastException);
				modbus.Disconnect();
			}
			// Registers 21 and 22 hold 1 and 4464 from the writes, and high word first that gives
			// 1 × 65536 + 4464 = 70000. Register 20 holds 0xFFFB, which is 65531, or -5 as a
			// signed 16-bit value.
			Assert.Equal(70000u, SOLNOTECModbus.uint32(device.Holding, 21));
			Assert.Equal(-5, SOLNOTECModbus.int16(device.Holding, 20));
		}

		[Fact]
		public void RtuFramesAreCheckedAndUnwrapped()
		{
			// Read-holding reply: unit 1, function 3, 2 bytes, value 0x1234, CRC low byte first.
			var frame = new byte[] { 1, 3, 2, 0x12, 0x34, 0, 0 };
			// crc16 covers the first five bytes, and the result goes into the last two with the
			// low byte first.
			var crc = SOLNOTECModbus.crc16(frame, 0, 5);
			frame[5] = (byte)crc; frame[6] = (byte)(crc >> 8);
			// rtuPdu drops the unit id and the CRC, leaving function code, byte count and data.
			// With two extra bytes in front, it still finds the frame.
			Assert.Equal(new byte[] { 3, 2, 0x12, 0x34 }, SOLNOTECModbus.rtuPdu(frame));
			Assert.Equal(new byte[] { 3, 2, 0x12, 0x34 }, SOLNOTECModbus.rtuPdu(new byte[] { 0xAA, 0x55 }.Concat(frame).ToArray()));
			// A fixed request checked against its known CRC value.
			Assert.Equal((ushort)0xCDC5, SOLNOTECModbus.crc16(new byte[] { 1, 3, 0, 0, 0, 10 }, 0, 6));
			// Flipping one data bit breaks the CRC, so rtuPdu returns null.
			frame[4] ^= 1;
			Assert.Null(SOLNOTECModbus.rtuPdu(frame));
		}

		[Fact]
		public void AesEcbMatchesTheStandardVectorAndPadsWithPkcs7()
		{
			var key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
			var plain = Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11)).ToArray();
			// The key is bytes 00 to 0F and the plain text is 00, 11 through FF. Passing false
			// turns padding off, giving exactly one 16-byte block.
			Assert.Equal("69C4E0D86A7B0430D8CDB78070B4C55A", Convert.ToHexString(SOLNOTECAesEcb.encrypt(key, plain, false)));
			var padded = SOLNOTECAesEcb.encrypt(key, plain);
			// With padding, a full 16-byte input gains a whole extra block, giving 32 bytes, and
			// decrypt removes it again.
			Assert.Equal(32, padded.Length);
			Assert.Equal(plain, SOLNOTECAesEcb.decrypt(key, padded));
		}

		[Fact]
		public void DebugSwitchFollowsItsFlagFile()
		{
			// The flag file sits in the license directory, named after the test assembly. Deleting
			// it first makes the switch start off.
			var flag = Path.Combine(SOLNOTECLicenseFiles.cDirectory, "SOLNOTEC.Tests");
			File.Delete(flag);
			var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
			using var debug = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "Tests", false);
			debug.onChanged = on => changes.Enqueue(on);
			debug.Start();
			Assert.False(debug.isOn);
			File.WriteAllText(flag, "");
			Assert.True(until(() => debug.isOn), "the flag file turns debugging on");
			File.Delete(flag);
			Assert.True(until(() => !debug.isOn), "removing it turns debugging off");
			// Each transition was reported exactly once, in order: on, then off.
			Assert.Equal(new[] { true, false }, changes.ToArray());
		}

		[Fact]
		public void HomeVersionIsReadFromTheVerReplyAndUnknownWithout()
		{
			Environment.SetEnvironmentVariable("CRESTRON_VER_REPLY", null);
			Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
			// With the version unknown, atLeast answers true when its third argument is true. For
			// a known version below 3, the same true argument still gives false.
			Assert.True(SOLNOTECHomeVersion.atLeast(9, 0, true));
			Environment.SetEnvironmentVariable("CRESTRON_VER_REPLY", "CP4 Cntrl Eng [v2.8001.00052, #00000000] cp4 build 2.8001.52");
			// The version comes out as the trailing build value, not the bracketed form.
			Assert.Equal("2.8001.52", SOLNOTECHomeVersion.version());
			Assert.True(SOLNOTECHomeVersion.atLeast(2, 8001));
			Assert.False(SOLNOTECHomeVersion.atLeast(2, 8002));
			Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));
		}
	}
}
