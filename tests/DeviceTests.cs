using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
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
		readonly string storage = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N") + ".json");
		Extension e;

		public DeviceTests() { tv.Start(); }

		public void Dispose()
		{
			e?.Dispose();
			tv.Dispose();
			File.Delete(storage);
		}

		CPLLCSDKDeviceFlatPanelDisplay start()
		{
			e = new Extension(new DriverControllerCreationArgs { ControllerId = "test", StoragePath = storage }, new DriverImplementationResources());
			Assert.Null(HostTests.apply(e, Host));
			return (CPLLCSDKDeviceFlatPanelDisplay)e.Presented;
		}

		static bool until(Func<bool> condition) => HostTests.until(condition, 100);

		static Dictionary<string, SOLNOTECMediaDeviceActiveRoute> to(string source) =>
			new Dictionary<string, SOLNOTECMediaDeviceActiveRoute> { [Connectors.AudioOut] = new SOLNOTECMediaDeviceActiveRoute { Video = source, Audio = source } };

		[Fact]
		public void RequestsReachTheTvAndItsStateShowsOnTheDisplay()
		{
			var d = start();
			Assert.True(until(() => d.isAvailable && d.power == SOLNOTECDevicePowerState.On), "linked TV is shown on");
			Assert.True(until(() => d.volume == 33), "TV volume 20 of 60 shows as 33");

			Assert.True(d.request(c => c.devicePower.onOff()));
			Assert.True(until(() => tv.Power == "Standby" && d.power == SOLNOTECDevicePowerState.Off));
			d.request(c => c.devicePower.onToggle());
			Assert.True(until(() => tv.Power == "On" && d.power == SOLNOTECDevicePowerState.On));

			d.request(c => c.audioLevel.onSetRelative(0.5));
			Assert.True(until(() => tv.Volume == 30 && d.volume == 50));
			d.request(c => c.audioLevel.onMute());
			Assert.True(until(() => tv.Muted && d.isMuted));

			d.request(c => c.mediaDevice.onRoute(to("app1")));
			Assert.True(until(() => tv.Package == "com.netflix.ninja" && d.route == "app1"));
			d.request(c => c.mediaDevice.onRoute(to("tv")));
			Assert.True(until(() => tv.Package == TvDevice.cTuner && d.route == "tv"));

			d.request(c => c.mediaChannel.onUp(SOLNOTECCommandFunction.Press));
			Assert.True(until(() => tv.Channel == 2 && tv.LastKey == "ChannelStepUp"));
		}

		[Fact]
		public void AfterTheTrialTheDisplayIsUnavailableAndPassesNothingOn()
		{
			LicenseKey.trialLimitMs = 1500;
			try
			{
				var d = start();
				Assert.True(until(() => d.isAvailable));
				Assert.True(until(() => !d.isAvailable), "the trial ends");
				Assert.False(d.request(c => c.devicePower.onOff()));
				Thread.Sleep(500);
				Assert.Equal("On", tv.Power);
			}
			finally { LicenseKey.trialLimitMs = 0; }
		}
	}
}
