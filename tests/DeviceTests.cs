/*
 * Tests the driver extension end to end against a local TvDevice. Each test builds an Extension on
 * its own temporary storage file and applies the host configuration through HostTests.apply. It
 * then polls the presented flat panel display until the TV's state and the display's state agree.
 * Requests go in through the display's request method and are checked on the TvDevice's
 * properties. One test replaces the TvDevice with a small Kestrel server that scripts failures,
 * and another changes the static trial limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Philips.TV;
using TVStandIn;
using Xunit;

// LicenseKey.trialLimitMs is shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
	// The extension as the start example joins it, against a TV stand-in on 127.0.0.4 that needs no PIN.
	public class DeviceTests : IDisposable
	{
		const string Host = "127.0.0.4";
		readonly TvDevice tv = new TvDevice(Host, country: "DE");
		/// <summary>
		/// A fresh file name per test instance keeps saved pairing data from one test out of the
		/// next, since xUnit builds a new instance for each test.
		/// </summary>
		readonly string storage = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N") + ".json");
		/// <summary>
		/// Set only by start, so it stays null in tests that never call it; Dispose uses a
		/// null-conditional call for that case.
		/// </summary>
		Extension e;

		public DeviceTests() { tv.Start(); }

		public void Dispose()
		{
			// The extension is disposed before the TV it talks to. File.Delete does not throw when
			// the file was never written.
			e?.Dispose();
			tv.Dispose();
			File.Delete(storage);
		}

		CPLLCSDKDeviceFlatPanelDisplay start(string host = Host)
		{
			// The configuration must apply with no field errors, which apply reports as null. The
			// cast assumes the presented device is the flat panel display and throws otherwise.
			e = new Extension(new DriverControllerCreationArgs { ControllerId = "test", StoragePath = storage }, new DriverImplementationResources());
			Assert.Null(HostTests.apply(e, host));
			return (CPLLCSDKDeviceFlatPanelDisplay)e.Presented;
		}

		/// <summary>
		/// Waits at most 100 polls of 100 ms, about 10 s.
		/// </summary>
		static bool until(Func<bool> condition) => HostTests.until(condition, 100);

		/// <summary>
		/// Routes one source to both the video and the audio of the audio output connector, the map
		/// shape that onRoute takes in these tests.
		/// </summary>
		static Dictionary<string, SOLNOTECMediaDeviceActiveRoute> to(string source) =>
			new Dictionary<string, SOLNOTECMediaDeviceActiveRoute> { [Connectors.AudioOut] = new SOLNOTECMediaDeviceActiveRoute { Video = source, Audio = source } };

		[Fact]
		public void RequestsReachTheTvAndItsStateShowsOnTheDisplay()
		{
			var d = start();
			Assert.True(until(() => d.isAvailable && d.power == SOLNOTECDevicePowerState.On), "linked TV is shown on");
			Assert.True(until(() => d.volume == 33), "TV volume 20 of 60 shows as 33");

			Assert.True(d.request(c => c.devicePower.onOff()));
			// Each step waits for both sides, the TV's own state and the display's feedback, so a
			// request that changes only one of them fails the test.
			Assert.True(until(() => tv.Power == "Standby" && d.power == SOLNOTECDevicePowerState.Off));
			d.request(c => c.devicePower.onToggle());
			Assert.True(until(() => tv.Power == "On" && d.power == SOLNOTECDevicePowerState.On));

			d.request(c => c.audioLevel.onSetRelative(0.5));
			// The relative level is scaled onto the TV's range: 0.5 of 60 is 30 on the TV, and 30
			// of 60 shows as 50 on the display.
			Assert.True(until(() => tv.Volume == 30 && d.volume == 50));
			d.request(c => c.audioLevel.onMute());
			Assert.True(until(() => tv.Muted && d.isMuted));

			d.request(c => c.mediaDevice.onRoute(to("app1")));
			// Routing to app1 launches an app package on the TV. Routing back to tv restores the
			// tuner package TvDevice.cTuner.
			Assert.True(until(() => tv.Package == "com.netflix.ninja" && d.route == "app1"));
			d.request(c => c.mediaDevice.onRoute(to("tv")));
			Assert.True(until(() => tv.Package == TvDevice.cTuner && d.route == "tv"));

			d.request(c => c.mediaChannel.onUp(SOLNOTECCommandFunction.Press));
			// Channel up is sent as a key press, so the TV reports the key name it received, and
			// its channel ends at 2.
			Assert.True(until(() => tv.Channel == 2 && tv.LastKey == "ChannelStepUp"));
		}

		// A TV on 127.0.0.5 that drops the first watch, then answers the power query after it with a server error.
		[Fact]
		public async Task AServerErrorAfterADroppedWatchIsRetriedUntilTheTvIsBack()
		{
			// These counters are shared with the request handler and incremented with Interlocked,
			// because Kestrel may serve requests on several threads.
			int powers = 0, watches = 0;
			var builder = WebApplication.CreateBuilder();
			builder.Logging.ClearProviders();
			// Listens on the driver's TV HTTP port, on a loopback address of its own so it does
			// not clash with the TvDevice on 127.0.0.4.
			builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse("127.0.0.5"), SOLNOTECPhilipsTV.cHttpPort));
			using var web = builder.Build();
			// Routes on the end of the path. Each notifychange watch is held for one second, the
			// first watch ends in 401, the second power query gets 500, and any other path gets
			// 404.
			web.Run(async c =>
			{
				var path = c.Request.Path.Value;
				if (path.EndsWith("/system")) await c.Response.WriteAsync("{\"featuring\":{\"jsonfeaturelist\":{\"countryCode\":\"DE\"}},\"featuringDigest\":\"notifychange\"}");
				else if (path.EndsWith("/notifychange") && Interlocked.Increment(ref watches) == 1) { await Task.Delay(1000); c.Response.StatusCode = 401; }
				else if (path.EndsWith("/notifychange")) { await Task.Delay(1000); await c.Response.WriteAsync("{}"); }
				else if (path.EndsWith("/powerstate/powerstate") && Interlocked.Increment(ref powers) == 2) c.Response.StatusCode = 500;
				else if (path.EndsWith("/powerstate/powerstate")) await c.Response.WriteAsync("{\"powerstate/powerstate\":\"On\"}");
				else c.Response.StatusCode = 404;
			});
			await web.StartAsync();

			var d = start("127.0.0.5");
			// The device's own TV client exposes isReachable, which lets the test tell the link
			// state apart from the shown power.
			var tv = ((PhilipsDisplay)e.Device).tv;
			// Power query one answers On. Query two fails with 500 and shows the TV off, and a
			// later query answers On again. The last wait allows up to 800 polls, about 80 s, for
			// that retry.
			Assert.True(until(() => tv.isReachable && d.power == SOLNOTECDevicePowerState.On));
			Assert.True(until(() => !tv.isReachable && d.power == SOLNOTECDevicePowerState.Off), "the server error shows the TV offline");
			Assert.True(HostTests.until(() => tv.isReachable && d.power == SOLNOTECDevicePowerState.On, 800), "a retry brings it back");
		}

		[Fact]
		public void AfterTheTrialTheDisplayIsUnavailableAndPassesNothingOn()
		{
			// Shortens the trial to 1.5 s. Because the value is static and shared, the finally
			// block puts it back to 0 even when an assertion throws.
			LicenseKey.trialLimitMs = 1500;
			try
			{
				var d = start();
				Assert.True(until(() => d.isAvailable));
				Assert.True(until(() => !d.isAvailable), "the trial ends");
				// Once the trial is over, request returns false. The half-second sleep gives a
				// passed-on command time to reach the TV, so tv.Power still being On shows that
				// none did.
				Assert.False(d.request(c => c.devicePower.onOff()));
				Thread.Sleep(500);
				Assert.Equal("On", tv.Power);
			}
			finally { LicenseKey.trialLimitMs = 0; }
		}
	}
}
