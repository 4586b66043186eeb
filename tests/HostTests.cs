/*
 * Covers configuration, pairing and saved credentials of the extension against a local TvDevice.
 * It also holds the apply and until helpers that the other test classes reuse. apply pushes a
 * complete UI_properties set through the configuration controller and returns its field errors, or
 * null when every value was accepted. Tests then poll with until while the extension links, asks
 * the TV for a PIN and becomes available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Philips.TV;
using TVStandIn;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The extension joined as the start example joins it, against a TV stand-in on 127.0.0.3.
	public class HostTests : IDisposable
	{
		const string Host = "127.0.0.3";
		readonly TvDevice tv = new TvDevice(Host);
		readonly string storage = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N") + ".json");
		/// <summary>
		/// Holds every Extension made by start so Dispose can release it even when an assertion
		/// fails. A test that disposes one itself removes it here first.
		/// </summary>
		readonly List<Extension> extensions = new List<Extension>();

		public HostTests() { tv.Start(); }

		public void Dispose()
		{
			foreach (var e in extensions) e.Dispose();
			tv.Dispose();
			File.Delete(storage);
		}

		Extension start()
		{
			var e = new Extension(new DriverControllerCreationArgs { ControllerId = "test", StoragePath = storage }, new DriverImplementationResources());
			extensions.Add(e);
			return e;
		}

		internal static ConfigurationItemErrors apply(Extension e, string host, string pin = "")
		{
			// Sends the whole form at once: host, port 1926, the PIN (empty by default), 30 s
			// polling, a name for one key and a semicolon list of more keys. Those names become
			// media node names, as the first test checks for hdmi1 and app2.
			return e.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "UI_properties",
				new Dictionary<string, DriverEntityValue?>
				{
					[CPLLCSDKExtensionBase.kHost] = new DriverEntityValue(host),
					[CPLLCSDKExtensionBase.kPort] = new DriverEntityValue("1926"),
					[Extension.kPassword] = new DriverEntityValue(pin),
					["POLL_pollingSeconds"] = new DriverEntityValue("30"),
					["kMoreKeyName"] = new DriverEntityValue("Cable"),
					[Extension.kMoreKeys] = new DriverEntityValue("Netflix;YouTube")
				});
		}

		// Polls every 100 ms, up to tries times.
		internal static bool until(Func<bool> condition, int tries = 150)
		{
			// Checks up to tries times with 100 ms sleeps, then once more for the result. The
			// default of 150 therefore waits at most about 15 s, and the condition runs up to
			// tries + 1 times.
			for (var i = 0; i < tries && !condition(); i++) Thread.Sleep(100);
			return condition();
		}

		// The PIN is on the TV and the extension holds the pairing request it answers.
		bool pinShown(Extension e) => tv.Pin != null && ((PhilipsDisplay)e.Device).tv.isPinShown;

		/// <summary>
		/// The as cast combined with == true turns a missing or different presented device into
		/// false instead of throwing.
		/// </summary>
		static bool available(Extension e) => (e.Presented as CPLLCSDKDeviceFlatPanelDisplay)?.isAvailable == true;

		[Fact]
		public void ApplyWithHostLinksPairsAndKeepsThePairingAcrossARestart()
		{
			var e = start();
			Assert.Null(apply(e, Host));
			var media = ((PhilipsDisplay)e.Device).media;
			Assert.Equal("Cable", media.nodes["hdmi1"].Name);
			Assert.Equal("YouTube", media.nodes["app2"].Name);

			Assert.True(until(() => pinShown(e)), "the TV shows a PIN");
			// Until the PIN is entered, the extension must stay unavailable.
			Assert.False(available(e));
			var pin = tv.Pin;
			// The TV already has a paired user when apply returns, so pairing completes within the
			// apply call.
			Assert.Null(apply(e, Host, pin));
			Assert.NotNull(tv.PairedUser);
			Assert.True(until(() => available(e)), "paired device becomes available");

			var saved = e.ConfigurationController.LoadSavedValues();
			// The saved token is the PIN itself, stored together with a non-empty username and
			// password.
			Assert.Equal(pin, saved[Extension.kSavedToken]);
			Assert.NotEqual(string.Empty, saved[Extension.kSavedUsername]);
			Assert.NotEqual(string.Empty, saved[Extension.kSavedPassword]);

			e.Dispose();
			// Removed from the list so that Dispose does not dispose it a second time.
			extensions.Remove(e);
			var again = start();
			// The new extension reads the token from the same storage file before any apply.
			Assert.Equal(pin, again.nd.getSaved(Extension.kSavedToken, string.Empty));
			Assert.Null(apply(again, Host, pin));
			Assert.True(until(() => available(again)), "saved credentials link without a new PIN");
			// With saved credentials, no PIN is requested on the TV this time.
			Assert.Null(tv.Pin);
		}

		[Fact]
		public void EmptyOrInvalidHostAndWrongPinAreReportedOnTheirFields()
		{
			var e = start();
			Assert.Contains(CPLLCSDKExtensionBase.kHost, apply(e, "").Keys);
			Assert.Contains(CPLLCSDKExtensionBase.kHost, apply(e, "not a host").Keys);

			Assert.Null(apply(e, Host));
			Assert.True(until(() => pinShown(e)), "the TV shows a PIN");
			// Picks a PIN that is certain to differ from the one shown.
			var wrong = tv.Pin == "0000" ? "1111" : "0000";
			var errors = apply(e, Host, wrong);
			Assert.Contains(Extension.kPassword, errors.Keys);
			Assert.Null(tv.PairedUser);
			// A rejected PIN leaves the TV unpaired and starts a new PIN request.
			Assert.True(pinShown(e), "a new PIN is requested");
		}

		[Fact]
		public void ListInterlockReportsTheEntryOfTheMode()
		{
			var list = new CPLLCSDKDeviceListInterlock(start(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode", 3);
			Assert.Equal(string.Empty, list.Current);
			list.setMode("Mode 2");
			Assert.Equal("Mode 2", list.Current);
			// A name that is not among its entries clears Current to empty instead of keeping the
			// last valid entry.
			list.setMode("Mode 9");
			Assert.Equal(string.Empty, list.Current);
		}
	}
}
