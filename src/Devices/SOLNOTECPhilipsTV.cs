/*
 * Drives a Philips TV through its JSON REST service. Link stores the host and saved credentials,
 * resets all connection state and runs iPoll, which finds a working base URL, reads the TV's
 * capabilities, checks power and then loads volume, current app, macros and MAC before starting a
 * long-poll watch thread. Public commands, timer retries and polling callbacks are pushed onto one
 * queue and run one at a time by iPull, while requests on the shared client are serialized by
 * httpLock. Fields are guarded by defineLock, and serial acts as a generation counter: any bump
 * ends the current watch and makes answers still in flight be ignored. Pairing is a two-step
 * exchange, requestPin then authorizePin, whose credentials leave through onPaired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Driver for Philips Android TVs. Talks to the TV's REST service on
	/// port 1926 (HTTPS) or 1925 (HTTP). Pairing runs through the on-screen
	/// PIN; the credentials it produces are handed to onPaired and come
	/// back through Link.
	/// </summary>
	public partial class SOLNOTECPhilipsTV : IDisposable
	{
		public const int cPort = 1926;
		public const int cHttpPort = 1925;

		/// <summary>
		/// Timeouts for the two HTTP clients; cNotifyTimeout is also compared with elapsed seconds
		/// in iWatch, so a silent notifychange lasting 129 seconds or more counts as a normal
		/// expiry rather than a failure.
		/// </summary>
		public const int cTimeout = 5;
		public const int cNotifyTimeout = 130;
		/// <summary>
		/// cRetrySeconds is the delay after a failure and, doubled to 120, the polling backoff
		/// ceiling; cWatchSeconds is the re-poll interval when the TV has no change notification;
		/// cWakeSeconds is the window after powerAt in which iWake sends wake packets and iRefresh
		/// switches the TV on.
		/// </summary>
		public const int cRetrySeconds = 60;
		public const int cWatchSeconds = 60;
		public const int cWakeSeconds = 90;

		public const string cPairingType = "digest_auth_pairing";
		/// <summary>
		/// Base64 key with two uses: decoded whole as the HMAC key in signature, and its first
		/// sixteen bytes as the AES key in decrypted.
		/// </summary>
		public const string cSharedKey = "U0hBUkVEX0tFWV9QTEFDRUhPTERFUg==";

		/// <summary>
		/// Both clients get the digest credentials from iSetCredentials; http serves every normal
		/// request under httpLock, while httpNotify is only used by the watch thread so its long
		/// blocking call never holds httpLock.
		/// </summary>
		readonly SOLNOTECHttp http = new SOLNOTECHttp(false, true) { TimeOut = cTimeout };
		readonly SOLNOTECHttp httpNotify = new SOLNOTECHttp(false, true) { TimeOut = cNotifyTimeout };
		readonly object httpLock = new object();
		readonly object defineLock = new object();
		readonly SOLNOTECHold hold = new SOLNOTECHold();
		/// <summary>
		/// Work queue whose consumer is iPull; iPush is the only producer, and it drops an action
		/// when TryEnqueue refuses it.
		/// </summary>
		readonly PCQueue<Action> queue;
		SOLNOTECPolling polling;
		SOLNOTECTimer timer;

		/// <summary>
		/// Macro bodies keyed by their id, case-insensitively; rebuilt by iWatchMacros and searched
		/// by iFindMacro.
		/// </summary>
		readonly Dictionary<string, JObject> macros = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

		string deviceId = string.Empty;
		string authKey = string.Empty;
		string baseUrl = string.Empty;
		/// <summary>
		/// Raw JSON of the TV's implemented_keys, spliced unchanged into the pair request; null
		/// when the system answer lacked it.
		/// </summary>
		string pairingKeys;
		/// <summary>
		/// Timestamp returned by pair/request, used both as auth_timestamp and as the first half of
		/// the signed text in authorizePin.
		/// </summary>
		string challenge = string.Empty;
		/// <summary>
		/// Holds the auth_key from pair/request while a PIN is on screen; it becomes authKey when
		/// the grant succeeds and is cleared to null on any grant answer.
		/// </summary>
		string pin;

		/// <summary>
		/// Last JSON seen for power, volume and current activity; iWatch sends them back so the TV
		/// answers only when something differs from them.
		/// </summary>
		JToken queryState;
		JToken queryVolume;
		JToken queryApps;

		/// <summary>
		/// reachable means the last probe answered; ready means a system answer with API level 5 or
		/// more was read; rejected means stored credentials were refused; linked means onAdd has
		/// fired once, so later Links use onUpdate.
		/// </summary>
		bool reachable;
		bool ready;
		bool rejected;
		bool linked;

		/// <summary>
		/// serial is bumped on Link, Dispose, going offline, rejection, each watch start and watch
		/// abort; notify is the generation the watch thread serves, and it stops once serial moves
		/// past it.
		/// </summary>
		volatile int serial;
		int notify;
		bool watching;
		bool rewatch;
		/// <summary>
		/// failures counts consecutive watch restarts in iRewatch and is reset when a change
		/// arrives or a watch expires silently; above 3 change notification is abandoned.
		/// </summary>
		int failures;
		/// <summary>
		/// Set by iResume and cleared at the start of iPoll, so at most one queued poll is waiting
		/// at a time.
		/// </summary>
		volatile bool waking;
		DateTime powerAt = DateTime.MinValue;

		volatile bool destroyed = false;
		volatile bool isEnabled = true;
		volatile int seconds;

		public SOLNOTECPhilipsTV()
		{
			this.queue = new PCQueue<Action>("SOLNOTECPhilipsTV.Queue", ThreadPriority.Normal, 100);
			this.queue.onDequeued = this.iPull;

			this.display = new PhilipsDisplay(this);
		}

		public PhilipsDisplay display { get; private set; }

		public bool enabled { get { return this.isEnabled; } set { this.iSetEnabled(value); } }

		public int pollingSeconds { get { return this.seconds; } set { this.iSetPolling(value); } }

		public string host { get; private set; } = string.Empty;

		public int port { get; private set; } = cPort;

		public string mac { get; private set; } = string.Empty;

		public int api { get; private set; }

		public bool isSecure { get; private set; }

		public bool needsPairing { get; private set; }

		public bool hasNotify { get; private set; }

		public bool isPinShown { get { return this.pin != null; } }

		/// <summary>
		/// Needs pairing only when iWriteSystem found it required, so before the first system
		/// answer this reports true; otherwise both credentials must be present and not rejected.
		/// </summary>
		public bool isPaired { get { return !this.needsPairing || (this.deviceId != string.Empty && this.authKey != string.Empty && !this.rejected); } }

		public bool isReachable { get { return this.reachable; } private set { this.reachable = value; } }

		public string systemName { get; private set; } = string.Empty;

		public string model { get; private set; } = string.Empty;

		public Action<string> onConsole;

		public Action<string, Exception> onException;

		public Action<string> onError;

		public Action<SOLNOTECBaseDevice> onAdd;

		public Action<SOLNOTECBaseDevice> onUpdate;

		public Action onNotPaired;

		public Action<string, string> onPaired;

		public Action<string> onMac;

		public void setConsole(Action<string> console)
		{
			this.onConsole = console;
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.setConsole");

			this.display.onConsole = console;

			this.http.onConsole = console;
			this.httpNotify.onConsole = console;
			this.hold.onConsole = console;
			if (this.polling != null) this.polling.onConsole = console;
		}

		/// <summary>
		/// destroyed is set first so iPush, iPull, iFetch and iPost turn into no-ops while the
		/// timer, polling, queue and clients are torn down.
		/// </summary>
		public void Dispose()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.Dispose");

			this.destroyed = true;

			this.hold.Dispose();

			lock (this.defineLock)
			{
				// A new generation stops a watch left in flight from
				//  reporting to a driver instance that no longer exists.
				++this.serial;
				if (this.timer != null) this.timer.Dispose();
				this.timer = null;
			}

			if (this.polling != null) this.polling.Dispose();

			if (this.queue != null) this.queue.Dispose();

			this.http.Dispose();
			this.httpNotify.Dispose();
		}

		/// <summary>
		/// Only a false-to-true change with a host set starts a poll; disabling just makes iPush
		/// drop work and ends the watch loop at its next check.
		/// </summary>
		void iSetEnabled(bool value)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iSetEnabled {0} was {1}", value, this.isEnabled));

			var was = this.isEnabled;

			this.isEnabled = value;

			if (value == true && was == false && this.host != string.Empty)
			{
				this.iResume();
			}
		}

		void iSetPolling(int value)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iSetPolling {0} was {1}", value, this.pollingSeconds));

			// Negative values are clamped to 0, and 0 stops the polling timer instead of starting
			// it.
			this.seconds = Math.Max(0, value);

			var timer = this.polling;
			if (timer == null || this.destroyed) return;

			if (this.pollingSeconds > 0)
			{
				timer.Start(this.pollingSeconds);
			}
			else
			{
				timer.Stop();
			}
		}

		/// <summary>
		/// Re-linking discards queued work, the retry timer and the running watch generation, then
		/// probes synchronously on the caller's thread; the polling object is created once and
		/// reused by later Links.
		/// </summary>
		public void Link(string host, int port, string deviceId, string authKey, string mac)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.Link {0}:{1} paired {2} mac {3}", host, port, !string.IsNullOrEmpty(deviceId), mac));

			try
			{
				if (this.destroyed) return;

				this.stopRepeat();
				this.queue.Clear();

				lock (this.defineLock)
				{
					++this.serial;
					if (this.timer != null) this.timer.Dispose();
					this.timer = null;

					this.host = (host ?? string.Empty).Trim();
					// An out-of-range port falls back to cPort, so Link with port 0 uses 1926;
					// plain HTTP always uses cHttpPort whatever port is given.
					this.port = port > 0 && port <= 65535 ? port : cPort;
					this.mac = (mac ?? string.Empty).Trim();

					this.deviceId = (deviceId ?? string.Empty).Trim();
					this.authKey = (authKey ?? string.Empty).Trim();

					this.pin = null;

					this.rejected = false;
					this.ready = false;
					this.baseUrl = string.Empty;

					this.queryState = null;
					this.queryVolume = null;
					this.queryApps = null;

					this.isReachable = false;
					// needsPairing and hasNotify stay false until iPoll gets a fresh system
					// answer.
					this.needsPairing = false;
					this.hasNotify = false;

					this.failures = 0;
				}

				// Credentials are installed only when both deviceId and authKey are non-empty.
				this.iSetCredentials();

				this.display.onException = this.onException;
				this.hold.onConsole = this.onConsole;
				this.hold.onException = this.onException;

				// The display is reported unavailable until iSetOnline recomputes it from ready
				// and isPaired.
				this.display.isAvailable = false;
				if (!this.linked)
				{
					if (this.onAdd != null) this.onAdd(this.display);
				}
				else
				{
					if (this.onUpdate != null) this.onUpdate(this.display);
				}
				this.linked = true;

				if (this.enabled == true)
				{
					this.iPoll();
				}

				if (this.polling == null)
				{
					this.polling = new SOLNOTECPolling();
					this.polling.onConsole = this.onConsole;
					this.polling.onException = this.onException;
					this.polling.backoffMaximum = cRetrySeconds * 2;
					// Each polling timeout runs iOpenTimedout, which reports success or failure
					// back so the backoff can grow up to 120 seconds.
					this.polling.onTimedout = this.iOpenTimedout;
				}

				// Dispose may run while Link is still working, so a polling object made here is
				// disposed at once.
				if (this.destroyed)
				{
					this.polling.Dispose();
					return;
				}

				if (this.pollingSeconds > 0)
				{
					this.polling.Start(this.pollingSeconds);
				}
				else
				{
					this.polling.Stop();
				}
			}
			catch (Exception ex)
			{
				if (this.onException != null) this.onException("SOLNOTECPhilipsTV.Link", ex);
			}
		}

		void iSetCredentials()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iSetCredentials " + this.deviceId);

			if (this.deviceId == string.Empty || this.authKey == string.Empty) return;

			this.http.AddDigestAuthentication(this.deviceId, this.authKey);
			this.httpNotify.AddDigestAuthentication(this.deviceId, this.authKey);
		}

		/// <summary>
		/// Full connection check returning true when the TV answered, even if only to show it is
		/// unpaired; every failure path schedules a retry, through iWake or iRetryIn.
		/// </summary>
		bool iPoll()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPoll " + this.host + " " + this.enabled.ToString(CultureInfo.InvariantCulture));

			this.waking = false;
			if (this.destroyed || this.host == string.Empty || this.enabled == false) return false;

			JObject root = null;
			string address = string.Empty;

			// Base URLs are tried in order, HTTPS on the configured port with API 6, HTTP on 1925
			// with API 6, then HTTP on 1925 with API 1; the first whose system call returns a JSON
			// object wins.
			foreach (var candidate in new string[]
			{
				string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/6/", this.host, this.port),
				string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/6/", this.host, cHttpPort),
				string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/1/", this.host, cHttpPort)
			})
			{
				string answer;
				bool answered;
				lock (this.httpLock)
				{
					answer = this.http.sendString("GET", candidate + "system", null, null, string.Empty);
					answered = this.http.Answered && this.http.Succeeded;
				}

				root = answered ? iObject(answer) : null;
				if (root != null)
				{
					address = candidate;
					break;
				}
			}

			if (root == null)
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPoll FAIL");

				this.iSetOnline(false);
				this.iWake();
				return false;
			}

			this.iWriteSystem(root, address);

			// Below level 5 ready stays false and the next attempt comes after 600 seconds.
			if (this.api < 5)
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPoll UNSUPPORTED " + this.api.ToString(CultureInfo.InvariantCulture));
				if (this.onError != null) this.onError("Tv reports API level " + this.api.ToString(CultureInfo.InvariantCulture) + ", below the supported level 5");

				this.iRetryIn(600);
				return false;
			}

			lock (this.defineLock) this.ready = true;

			// With pairing required and no credentials, the TV is shown as online but unpaired and
			// no retry timer is set; pairing or a new Link has to continue from here.
			if (this.needsPairing == true)
			{
				if (this.deviceId == string.Empty || this.authKey == string.Empty)
				{
					this.iSetOnline(true);
					this.iSetUnpaired();
					return true;
				}
			}

			bool answeredProbe;
			HttpOutcome failed;
			// The power probe tells refused credentials, which mean online but unpaired, apart
			// from no answer, which means offline.
			var probe = this.iFetch("powerstate/powerstate", out answeredProbe, out failed);
			if (probe == null)
			{
				if (answeredProbe == true && failed == HttpOutcome.Refused)
				{
					this.iSetOnline(true);
					this.iSetUnpaired();
					return true;
				}

				this.iSetOnline(false);
				this.iWake();
				return false;
			}

			this.iSetOnline(true);

			// Power is written before iRefresh so it can see whether the TV is already on, and
			// iWatchApps comes last so the first notifychange body carries the fresh state, volume
			// and app answers.
			this.iWriteState(probe);
			this.iWriteVolume();
			this.iWriteApp();
			this.iWatchMacros();
			if (this.mac == string.Empty) this.iQueryMac();
			this.iRefresh();
			this.iWatchApps();

			// Without change notification the TV is re-polled every 60 seconds through iRetry.
			if (this.hasNotify == false) this.iRetryIn(cWatchSeconds);

			return true;
		}

		void iWriteSystem(JObject root, string address)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteSystem " + address);

			int api = 0;
			JToken menu_settings = root["menu_settings"];
			// The API level is parsed from menu_settings.EXPERT_MODE; when that is absent or not
			// positive, a /1/ address gives 5 and any other gives 6.
			if (menu_settings is JObject) int.TryParse(text(menu_settings["EXPERT_MODE"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out api);
			if (api <= 0) api = address.EndsWith("/1/") ? 5 : 6;

			var featuring = root.SelectToken("featuring.jsonfeaturelist") as JObject;
			var country = text(featuring?["countryCode"]);
			var security = text(featuring?["secured"]).Equals("true", StringComparison.OrdinalIgnoreCase);

			lock (this.defineLock)
			{
				this.api = api;
				this.needsPairing = country == "AU";
				this.isSecure = security || this.needsPairing || address.StartsWith("https:");
				// Change notification counts as available when featuringDigest is present and not
				// "none".
				this.hasNotify = text(root["featuringDigest"]) != string.Empty && !text(root["featuringDigest"]).Equals("none", StringComparison.OrdinalIgnoreCase);

				this.baseUrl = this.isSecure ? string.Format(CultureInfo.InvariantCulture, "https://{0}:{1}/{2}/", this.host, this.port, api) : string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/{2}/", this.host, cHttpPort, api);
				this.pairingKeys = root["implemented_keys"] != null ? root["implemented_keys"].ToString(Formatting.None) : null;

				this.systemName = text(root["name"]);
				// The model comes from the decrypted serialnumber, falling back to the plain model
				// field when decryption yields nothing.
				this.model = decrypted(text(root["serialnumber"]));
				if (this.model == string.Empty) this.model = text(root["model"]);
			}

			if (this.model != string.Empty) this.display.Model = this.model;

			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iWriteSystem API {0} secure {1} pairing {2} notify {3} name {4} model {5}", this.api, this.isSecure, this.needsPairing, this.hasNotify, this.systemName, this.model));
		}

		/// <summary>
		/// rejected takes the value of whether credentials exist, and was is true only when they
		/// were already rejected, so the error and onNotPaired fire every time without credentials
		/// but only once per rejection with them.
		/// </summary>
		void iSetUnpaired()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iSetUnpaired " + this.rejected.ToString(CultureInfo.InvariantCulture));

			bool paired;
			bool was;

			lock (this.defineLock)
			{
				paired = this.deviceId != string.Empty && this.authKey != string.Empty;
				was = paired && this.rejected;
				this.rejected = paired;

				// Bumping the generation ends any running watch, and iSetOnline then recomputes
				// availability now that isPaired can be false.
				++this.serial;
			}

			this.iSetOnline(this.isReachable);

			if (was == true) return;

			if (this.onError != null) this.onError(paired ? "Tv rejected its pairing" : "Press View on the TV remote to pair");
			if (this.onNotPaired != null) this.onNotPaired();
		}

		/// <summary>
		/// Polling callback: when the TV is unreachable or unpaired it reports failure without any
		/// network call so the backoff grows; otherwise it queues iOpen and reports its result.
		/// </summary>
		void iOpenTimedout()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iOpenTimedout " + this.isReachable.ToString(CultureInfo.InvariantCulture));

			if (this.destroyed || this.enabled == false) return;

			if (this.isReachable == false || this.isPaired == false)
			{
				if (this.polling != null) this.polling.Failed();

				return;
			}

			this.iPush(() => { if (this.iOpen()) { if (this.polling != null) this.polling.Succeeded(); } else { if (this.polling != null) this.polling.Failed(); } });
		}

		/// <summary>
		/// Lighter check than iPoll, refreshing only power, volume and current app; on no answer it
		/// marks the TV offline and retries in 60 seconds.
		/// </summary>
		bool iOpen()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iOpen");

			bool answered;
			HttpOutcome failed;
			var root = this.iFetch("powerstate/powerstate", out answered, out failed);

			if (root == null)
			{
				this.iSetOnline(false);
				this.iRetryIn(cRetrySeconds);
				return false;
			}

			if (this.isReachable == false) this.iSetOnline(true);

			this.iWriteState(root);
			this.iWriteVolume();
			this.iWriteApp();

			return true;
		}

		void iSetOnline(bool value)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iSetOnline {0} was {1}", value, this.isReachable));

			bool update;

			// update starts true only when reachability flips, and going offline bumps the
			// generation so the watch thread stops.
			lock (this.defineLock)
			{
				update = !(this.isReachable == value);
				this.isReachable = value;

				if (value == false)
				{
					++this.serial;
				}
			}

			// Availability depends on ready and isPaired, not on reachability, so a TV that drops
			// off keeps its availability while its power is forced off below.
			var online = this.ready && this.isPaired;

			if (this.display.isAvailable != online) update = true;
			this.display.isAvailable = online;

			// Going offline forces the display's power off, which also counts as a change when
			// powerNow reports one.
			if (value == false && this.display.powerNow(false)) update = true;

			if (update == true && this.onUpdate != null) this.onUpdate(this.display);
		}

		/// <summary>
		/// Keeps a single pending retry: each call disposes the previous timer, and the new timer
		/// queues iRetry instead of running it on the timer thread.
		/// </summary>
		void iRetryIn(int seconds)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iRetryIn {0}", seconds));

			lock (this.defineLock)
			{
				if (this.timer != null) this.timer.Dispose();
				if (this.destroyed == true)
				{
					this.timer = null;
					return;
				}

				this.timer = new SOLNOTECTimer(() => this.iPush(this.iRetry), seconds, false, false);
			}
		}

		void iWake()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWake");

			bool window;

			lock (this.defineLock)
			{
				// The window opens at powerAt; powerAt of DateTime.MinValue gives a huge
				// difference, so outside a power request this falls through to the normal
				// 60-second retry.
				window = (DateTime.UtcNow - this.powerAt).TotalSeconds < cWakeSeconds;
			}

			if (window == false)
			{
				this.iRetryIn(cRetrySeconds);
				return;
			}

			// Within the window a wake packet goes to the known MAC, and the check repeats after
			// 10 seconds so the TV is caught as soon as it answers.
			if (this.mac != string.Empty)
			{
				SOLNOTECUdp.wake(this.mac, this.host, 9, 3, this.onConsole, this.onException);
			}

			this.iRetryIn(10);
		}

		/// <summary>
		/// Timer retry: an unreachable or not-ready TV gets a full iPoll; an unpaired one gets
		/// nothing and no new timer; otherwise power, volume and app are refreshed and the watch is
		/// restarted when iRewatch asked for it.
		/// </summary>
		void iRetry()
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iRetry {0} notify {1}", this.isReachable, this.hasNotify));

			if (this.destroyed || this.enabled == false) return;

			if (this.isReachable == false || this.ready == false)
			{
				this.iPoll();
				return;
			}

			if (this.isPaired == false)
			{
				return;
			}

			bool reconnect;

			lock (this.defineLock)
			{
				// The rewatch flag is taken and cleared under the lock so one iRewatch request
				// restarts the watch only once.
				reconnect = this.rewatch;
				this.rewatch = false;
			}

			if (this.iOpen() == false) return;

			if (reconnect == true) this.iWatchApps();

			if (this.hasNotify == false) this.iRetryIn(cWatchSeconds);
		}

		/// <summary>
		/// Returns null when it cannot try or the TV gives no answer, false when the TV answers
		/// with an error_id other than SUCCESS, and true when a PIN is now on screen.
		/// </summary>
		public bool? requestPin(string deviceName)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.requestPin " + deviceName);

			if (this.destroyed || this.host == string.Empty || this.enabled == false || this.baseUrl == string.Empty) return null;

			lock (this.defineLock)
			{
				// A device id is generated only once and kept, so a later grant and the saved
				// credentials use the same id.
				if (this.deviceId == string.Empty) this.deviceId = iDeviceId();
			}

			var command = "{\"scope\":[0,1,2,9,10],\"pairing_type\":\"" + cPairingType + "\"" + (this.pairingKeys != null ? ",\"implemented_keys\":" + this.pairingKeys : string.Empty) + ",\"device\":" + this.iDevice(deviceName) + "}";

			// A private client without digest credentials is used so the pairing exchange stays
			// apart from the shared http client and httpLock.
			var http = new SOLNOTECHttp(false, true) { TimeOut = cTimeout, onConsole = this.onConsole };
			string answer;
			bool answered;
			int status;
			try
			{
				answer = http.sendString("POST", this.baseUrl + "pair/request", command, null, string.Empty);
				answered = http.Answered;
				status = http.Status;
			}
			finally { if (http != null) http.Dispose(); }

			if (answered == false) return null;

			var root = iObject(answer);
			var reason = text(root?["error_id"]);

			if (reason != "SUCCESS")
			{
				if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.requestPin already paired {0} {1}", reason, status));
				if (this.onError != null) this.onError("Already paired " + (reason != string.Empty ? reason : status.ToString(CultureInfo.InvariantCulture)) + " Try erasing this driver instance in Simpl+");

				return false;
			}

			lock (this.defineLock)
			{
				// The returned auth_key is kept as the pending key and the timestamp as the
				// challenge that authorizePin signs.
				this.pin = text(root["auth_key"]);
				this.challenge = text(root["timestamp"]);
			}

			return true;
		}

		public bool? authorizePin(string pin, string deviceName)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.authorizePin");

			if (this.destroyed || this.enabled == false || this.baseUrl == string.Empty) return null;

			string pending, challenge, deviceId;
			lock (this.defineLock)
			{
				pending = this.pin;
				challenge = this.challenge;
				deviceId = this.deviceId;
			}

			if (pending == null)
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.authorizePin NONE");

				return false;
			}

			pin = (pin ?? string.Empty).Trim();

			string timestamp, answer;
			bool answered;
			int status;
			long number;
			// A numeric challenge is sent as a bare JSON number and anything else as a quoted
			// string, so "1700" becomes auth_timestamp:1700.
			timestamp = long.TryParse(challenge, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? challenge : JsonConvert.ToString(challenge);

			var command = "{\"auth_AppId\":\"1\",\"auth_timestamp\":" + timestamp + ",\"auth_signature\":" + JsonConvert.ToString(SOLNOTECPhilipsTV.signature(challenge, pin)) + ",\"pin\":" + JsonConvert.ToString(pin) + ",\"device\":" + this.iDevice(deviceName) + "}";

			var http = new SOLNOTECHttp(false, true) { TimeOut = cTimeout, onConsole = this.onConsole };
			try
			{
				// The grant request authenticates with the new device id and the pending auth_key
				// from pair/request.
				http.AddDigestAuthentication(deviceId, pending);

				answer = http.sendString("POST", this.baseUrl + "pair/grant", command, null, string.Empty);
				answered = http.Answered;
				status = http.Status;
			}
			finally { if (http != null) http.Dispose(); }

			if (answered == false) return null;

			var reason = text(iObject(answer)?["error_id"]);

			if (reason != "SUCCESS")
			{
				if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.authorizePin refused {0} {1}", reason, status));

				lock (this.defineLock)
				{
					// A refused grant clears the pending key, so the caller must call requestPin
					// again before another attempt.
					this.pin = null;
				}

				return false;
			}

			lock (this.defineLock)
			{
				this.pin = null;
				this.authKey = pending;
				this.rejected = false;
			}

			this.iSetCredentials();

			// onPaired receives the id and key so they can be stored and handed back through Link;
			// iResume then re-polls with the credentials.
			if (this.onPaired != null) this.onPaired(deviceId, pending);

			this.iResume();

			return true;
		}

		/// <summary>
		/// Base64 of an HMAC keyed by the decoded shared key over the UTF-8 text of timestamp
		/// followed by pin, so timestamp "123" with pin "4567" signs "1234567".
		/// </summary>
		public static string signature(string timestamp, string pin)
		{
			return Convert.ToBase64String(CPLLCSHA1.hmac(Convert.FromBase64String(SOLNOTECPhilipsTV.cSharedKey), Encoding.UTF8.GetBytes(timestamp + pin)));
		}

		string iDevice(string name)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iDevice " + name);

			// A blank name is replaced by a fixed default label, and JsonConvert.ToString escapes
			// and quotes each value.
			var device = JsonConvert.ToString(string.IsNullOrWhiteSpace(name) ? "Apple TV" : name.Trim());

			// device_name is the current deviceId, so requestPin sets the id before building this.
			return "{\"app_id\":" + device + ",\"app_label\":" + device + ",\"device_name\":" + JsonConvert.ToString(this.deviceId) + "}";
		}

		/// <summary>
		/// Sixteen bytes from a cryptographic random source, rendered as hex by SOLNOTECCopy.ToHex.
		/// </summary>
		static string iDeviceId()
		{
			var bytes = new byte[16];
			using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);

			return SOLNOTECCopy.ToHex(bytes, false, string.Empty);
		}

		public static string decrypted(string value)
		{
			// The key is the first sixteen bytes of the shared key, the iv the first
			//  sixteen bytes of the ciphertext, and the rest of it is pkcs7 padded.
			if (string.IsNullOrEmpty(value)) return string.Empty;

			try
			{
				var cipher = Convert.FromBase64String(value);
				// Sixteen bytes or fewer hold at most the iv and no ciphertext, so they yield
				// empty, as do bad base64 and bad padding through the catch.
				if (cipher.Length <= 16) return string.Empty;

				var key = new byte[16];
				var iv = new byte[16];
				Array.Copy(Convert.FromBase64String(SOLNOTECPhilipsTV.cSharedKey), key, 16);
				Array.Copy(cipher, iv, 16);

				using (var aes = Aes.Create())
				{
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.PKCS7;
					aes.Key = key;
					aes.IV = iv;

					using (var decryptor = aes.CreateDecryptor())
					{
						var plain = decryptor.TransformFinalBlock(cipher, 16, cipher.Length - 16);

						return Encoding.UTF8.GetString(plain).Trim();
					}
				}
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Stores the answer for the watch even when it lacks a power field; "On" in any case means
		/// on and any other non-empty value means off, while a missing value leaves the display's
		/// power untouched.
		/// </summary>
		void iWriteState(JToken root)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteState " + root?.ToString(Formatting.None));

			if (root == null) return;

			lock (this.defineLock) this.queryState = root;

			var state = text((root as JObject)?["powerstate/powerstate"]);
			if (state != string.Empty && this.display.powerNow(state.Equals("On", StringComparison.OrdinalIgnoreCase)))
			{
				if (this.onUpdate != null) this.onUpdate(this.display);
			}
		}

		void iWriteVolume(JToken root)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteVolume " + root?.ToString(Formatting.None));

			if (!(root is JObject)) return;

			lock (this.defineLock) this.queryVolume = root;

			int level, minimum, maximum;
			// A missing or non-numeric level becomes -1 and missing out-of-sync bounds become 0;
			// mute is passed as null when muted is absent or empty.
			if (!int.TryParse(text(root["level"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out level)) level = -1;
			if (!int.TryParse(text(root["minOutOfSyncVolume"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out minimum)) minimum = 0;
			if (!int.TryParse(text(root["maxOutOfSyncVolume"]), NumberStyles.Integer, CultureInfo.InvariantCulture, out maximum)) maximum = 0;

			var muted = text(root["muted"]);
			var mute = muted != string.Empty ? new bool?(muted.Equals("true", StringComparison.OrdinalIgnoreCase)) : (bool?)null;

			if (this.display.outputNow(level, minimum, maximum, mute))
			{
				if (this.onUpdate != null) this.onUpdate(this.display);
			}
		}

		void iWriteApp(JToken root)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteApp " + root?.ToString(Formatting.None));

			if (!(root is JObject)) return;

			lock (this.defineLock) this.queryApps = root;

			// An answer without application.packageName is still stored for the watch but leaves
			// the route unchanged; otherwise routeNow gets iFindMacro to match the package against
			// the macros.
			var name = text(root.SelectToken("application.packageName"));
			if (name == string.Empty) return;

			if (this.display.routeNow(name, this.iFindMacro))
			{
				if (this.onUpdate != null) this.onUpdate(this.display);
			}
		}

		/// <summary>
		/// Returns whether the volume query produced an answer; on failure the stored volume and
		/// display stay as they were.
		/// </summary>
		bool iWriteVolume()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteVolume");

			var root = this.iQuery("audio/volume");
			if (root == null) return false;

			this.iWriteVolume(root);

			return true;
		}

		void iWriteApp()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteApp");

			var root = this.iQuery("activities/current");
			if (root != null) this.iWriteApp(root);
		}

		void iWatchMacros()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWatchMacros");

			// The macro table is replaced only when the answer holds an array, so a failed query
			// keeps the previous macros.
			var keys = this.iQuery("hotkeys/macros")?["hotkeys/macros"] as JArray;
			if (keys == null) return;

			lock (this.defineLock)
			{
				this.macros.Clear();

				foreach (var key in keys)
				{
					var entry = key as JObject;
					if (entry == null) continue;

					var name = text(entry["id"]);
					var macro = entry["value"] as JObject;

					// Entries without an id or an object value are skipped, and the first entry
					// wins among ids that differ only by case.
					if (name != string.Empty && macro != null && !this.macros.ContainsKey(name)) this.macros[name] = macro;
				}
			}

			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iWatchMacros {0} macros", this.macros.Count));
		}

		/// <summary>
		/// Prefers the MAC whose ipaddress matches the linked host and otherwise keeps the first
		/// valid MAC listed, so a wired entry matching the host beats an earlier wireless one;
		/// onMac lets the caller store it.
		/// </summary>
		void iQueryMac()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iQueryMac");

			var interfaces = this.iQuery("nettvapps/device/properties") as JArray;
			if (interfaces == null) return;

			var chosen = string.Empty;

			foreach (var item in interfaces)
			{
				var entry = item as JObject;
				if (entry == null) continue;

				var found = text(entry["devicemac"]);
				if (found == string.Empty) continue;
				if (SOLNOTECUdp.parseMac(found) == null) continue;

				if (chosen == string.Empty) chosen = found;
				if (text(entry["ipaddress"]) == this.host)
				{
					chosen = found;
					break;
				}
			}

			if (chosen == string.Empty) return;

			lock (this.defineLock) this.mac = chosen;

			if (this.onMac != null) this.onMac(chosen);
		}

		public Dictionary<string, JObject> apps()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.apps");

			// A copy is made under the lock so callers can enumerate it while iWatchMacros
			// rebuilds the table.
			lock (this.defineLock) return new Dictionary<string, JObject>(this.macros, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Matches names after PhilipsDisplay.letters is applied to both sides, returning the first
		/// match in dictionary order or null.
		/// </summary>
		JObject iFindMacro(string name)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iFindMacro " + name);

			var key = PhilipsDisplay.letters(name);

			lock (this.defineLock)
			{
				foreach (var pair in this.macros)
				{
					if (PhilipsDisplay.letters(pair.Key) == key) return pair.Value;
				}
			}

			return null;
		}

		void iWatchApps()
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iWatchApps {0}", this.hasNotify));
			if (this.hasNotify == false || this.destroyed) return;

			lock (this.defineLock)
			{
				// Each call claims a new generation; when the watch thread is already running it
				// adopts this generation, drops the answer it is waiting for and rebuilds its body
				// from the fresh queries.
				this.notify = ++this.serial;
				if (this.watching == true) return;

				this.watching = true;
			}

			new Thread(this.iWatch) { IsBackground = true, Name = "SOLNOTECPhilipsTV watch" }.Start();
		}

		/// <summary>
		/// Long-poll loop for notifychange, one thread at a time; it exits only at the top of the
		/// loop, when the driver is destroyed or disabled or serial no longer equals notify.
		/// </summary>
		void iWatch()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWatch");

			var tries = 0;

			while (true)
			{
				string command;
				int generation;
				lock (this.defineLock)
				{
					if (this.destroyed || this.enabled == false || this.notify != this.serial)
					{
						this.watching = false;

						if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWatch FINISHED");

						break;
					}

					generation = this.serial;
					// The state, power and apps members carry the stored power, volume and
					// activity JSON, or null when nothing has been stored yet.
					command = "{\"state\":" + SOLNOTECPhilipsTV.iWatchParameter(this.queryState) + ",\"power\":" + SOLNOTECPhilipsTV.iWatchParameter(this.queryVolume) + ",\"apps\":" + SOLNOTECPhilipsTV.iWatchParameter(this.queryApps) + "}";
				}

				try
				{
					var watched = DateTime.UtcNow;
					var answer = this.httpNotify.sendString("POST", this.baseUrl + "notifychange", command, null, string.Empty);
					var answered = this.httpNotify.Answered;
					var succeeded = this.httpNotify.Succeeded;
					var outcome = this.httpNotify.Outcome;
					var ended = this.httpNotify.NoAnswerReason;
					var spent = (DateTime.UtcNow - watched).TotalSeconds;

					// An answer from an older generation is ignored, and the loop goes back to the
					// exit check.
					if (this.destroyed || generation != this.serial) continue;

					if (answered && succeeded)
					{
						tries = 0;

						var change = iObject(answer);
						// An empty object means nothing changed; a non-empty one resets failures
						// and applies each part it contains.
						if (change != null && change.Count > 0)
						{
							lock (this.defineLock)
							{
								this.failures = 0;
							}

							if (change["powerstate/powerstate"] != null) this.iWriteState(change["powerstate/powerstate"]);
							if (change["audio/volume"] != null) this.iWriteVolume(change["audio/volume"]);
							if (change["activities/current"] != null) this.iWriteApp(change["activities/current"]);
						}

						// An answer that comes back within a second is followed by a one-second
						// pause so a TV answering at once does not cause a tight loop.
						if (spent < 1) Thread.Sleep(1000);
						continue;
					}

					// A refused request ends this generation and queues iQueryPower to find out
					// whether the credentials were revoked.
					if (answered && outcome == HttpOutcome.Refused)
					{
						if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWatch DROPPED");

						this.iAbortWatch(generation);
						this.iPush(this.iQueryPower);
						continue;
					}

					// No answer after at least 129 seconds is the normal long-poll expiry, so
					// failures is reset and the watch goes on at once.
					if (answered == false && spent >= cNotifyTimeout - 1)
					{
						lock (this.defineLock)
						{
							this.failures = 0;
						}

						continue;
					}

					// tries is reset only by a successful answer, so the first other failure waits
					// 2 seconds and the second ends the generation and queues iReopen.
					if (++tries >= 2)
					{
						if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWatch FAILED " + (answered ? string.Format(CultureInfo.InvariantCulture, "no reply {0}", outcome) : "silence " + ended + " seconds") + " HTTPS not guaranteed");

						this.iAbortWatch(generation);
						this.iPush(this.iReopen);
						continue;
					}

					Thread.Sleep(2000);
				}
				catch (Exception ex)
				{
					// An exception pauses 5 seconds and loops without touching tries.
					if (this.onException != null) this.onException("SOLNOTECPhilipsTV.iWatch", ex);

					Thread.Sleep(5000);
				}
			}
		}

		void iAbortWatch(int serial)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iAbortWatch " + serial.ToString(CultureInfo.InvariantCulture));

			lock (this.defineLock)
			{
				// Bumps only when serial still equals the given generation, so a generation
				// already moved on elsewhere is not advanced twice.
				if (this.serial == serial) ++this.serial;
			}
		}

		/// <summary>
		/// After an aborted watch, iOpen schedules its own retry on failure, and success hands over
		/// to iRewatch.
		/// </summary>
		void iReopen()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iReopen");

			if (this.iOpen() == false) return;

			this.iRewatch();
		}

		/// <summary>
		/// Follows a refused watch: a power answer means the refusal was transient and the watch is
		/// restarted, a second refusal marks the TV unpaired, and no answer marks it offline with a
		/// 60-second retry.
		/// </summary>
		void iQueryPower()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iQueryPower");

			bool answered;
			HttpOutcome failed;
			var root = this.iFetch("powerstate/powerstate", out answered, out failed);

			if (root != null)
			{
				this.iWriteState(root);
				this.iRewatch();
				return;
			}

			if (answered == true && failed == HttpOutcome.Refused) this.iSetUnpaired(); else { this.iSetOnline(false); this.iRetryIn(cRetrySeconds); }
		}

		void iRewatch()
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iRewatch {0}", this.failures));

			bool exhausted;

			lock (this.defineLock)
			{
				// The fourth consecutive restart without a change gives up change notification
				// until the next iWriteSystem sets hasNotify again; the first three set rewatch
				// and retry in 10 seconds.
				exhausted = ++this.failures > 3;
				if (exhausted)
				{
					this.hasNotify = false;
				}
				else
				{
					this.rewatch = true;
				}
			}

			if (exhausted)
			{
				if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iRewatch GIVING UP, polling every {0} seconds", cRetrySeconds));

				this.iRetryIn(cRetrySeconds);
				return;
			}

			this.iRetryIn(10);
		}

		static string iWatchParameter(JToken value)
		{
			if (value != null) return value.ToString(Formatting.None);

			// A missing query becomes the JSON literal null in the notifychange body.
			return "null";
		}

		/// <summary>
		/// Every call first stops a running repeat; Low or an empty name only stops it, any other
		/// function sends the key once through the queue, and High also starts the hold repeat,
		/// which pushes iRepeatKey through iPush.
		/// </summary>
		public void key(string name, SOLNOTECCommandFunction function)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.key {0} {1}", name, function));

			this.stopRepeat();

			if (function == SOLNOTECCommandFunction.Low || string.IsNullOrEmpty(name)) return;

			this.iPush(() => this.iKey(name));

			if (function != SOLNOTECCommandFunction.High) return;

			this.hold.start(() => this.iRepeatKey(name), this.iPush);
		}

		public void stopRepeat()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.stopRepeat");

			this.hold.stop();
		}

		/// <summary>
		/// Runs at once on the caller's thread rather than through the queue, and returns the iPost
		/// result.
		/// </summary>
		public bool sendKey(string name)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.sendKey " + name);

			return this.iPost("input/key", "{\"key\":" + JsonConvert.ToString(name) + "}");
		}

		public void setPower(bool on)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.setPower {0} reachable {1}", on, this.isReachable));

			this.iPush(() => this.iPower(on));
		}

		/// <summary>
		/// Within 90 seconds of powerAt, a TV not reported on is switched on once it answers;
		/// powerAt is cleared every time, so this happens at most once for each power request.
		/// </summary>
		void iRefresh()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iRefresh");

			bool unattended;

			lock (this.defineLock)
			{
				unattended = (DateTime.UtcNow - this.powerAt).TotalSeconds < cWakeSeconds;
				this.powerAt = DateTime.MinValue;
			}

			if (unattended && this.display.power.state != SOLNOTECDevicePowerState.On && this.iPost("powerstate/powerstate", "{\"status\":\"On\"}") && this.display.powerNow(true))
			{
				if (this.onUpdate != null) this.onUpdate(this.display);
			}
		}

		public void setVolume(int level)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.setVolume {0}", level));

			this.iPush(() => this.iVolume(level));
		}

		public void setMute(bool on)
		{
			if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.setMute {0}", on));

			this.iPush(() => this.iMute(on));
		}

		public void refreshVolume()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.refreshVolume");

			this.iPush(() => this.iWriteVolume());
		}

		public void watchInput(string uri)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.watchInput " + uri);

			// The body is escaped and built on the caller's thread, and only the request is
			// queued.
			var command = "{\"uri\":" + JsonConvert.ToString(uri) + "}";

			this.iPush(() => this.iInput(command));
		}

		public void launchApp(string name)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.launchApp " + name);

			if (string.IsNullOrWhiteSpace(name)) return;

			this.iPush(() => this.iLaunch(name));
		}

		void iPush(Action action)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPush");

			// Work pushed while disabled or destroyed, or when the queue is full, is dropped and
			// only logged.
			if (this.enabled == false || this.destroyed)
			{
				if (this.onConsole != null) this.onConsole(string.Format(CultureInfo.InvariantCulture, "SOLNOTECPhilipsTV.iPush DROPPED enabled {0}", this.enabled));

				return;
			}

			if (!this.queue.TryEnqueue(action))
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPush QUEUE FULL");
			}
		}

		void iPull(Action action)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPull");

			// Runs on the queue thread; destroyed is checked again because actions can be dequeued
			// after Dispose starts, and exceptions go to onException instead of escaping into the
			// queue.
			try
			{
				if (this.destroyed == false)
				{
					action();
				}
			}
			catch (Exception ex)
			{
				if (this.onException != null) this.onException("SOLNOTECPhilipsTV.iPull", ex);
			}
		}

		JToken iQuery(string path)
		{
			bool answered;
			HttpOutcome status;
			return this.iFetch(path, out answered, out status);
		}

		JToken iFetch(string path, out bool answered, out HttpOutcome status)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iFetch " + path);

			// When the request is skipped, answered is false and status stays Ok, so callers see
			// an offline result rather than a refusal.
			answered = false;
			status = HttpOutcome.Ok;

			if (this.destroyed || this.baseUrl == string.Empty) return null;

			string answer;
			bool succeeded;
			lock (this.httpLock)
			{
				answer = this.http.sendString("GET", this.baseUrl + path, null, null, string.Empty);
				answered = this.http.Answered;
				succeeded = answered && this.http.Succeeded;
				status = this.http.Outcome;
			}

			if (succeeded == false) return null;

			// The parsed token may be an array as well as an object, as the device properties
			// query needs.
			return SOLNOTECJson.parse(answer);
		}

		bool iPost(string path, string command)
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPost " + path);

			// Posts are refused without a base URL or a pairing, so commands do nothing until
			// iPoll has run and credentials are accepted.
			if (this.destroyed || this.baseUrl == string.Empty || this.isPaired == false)
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPost " + path + " NOT PAIRED");

				return false;
			}

			bool answered, succeeded;
			HttpOutcome status;
			lock (this.httpLock)
			{
				this.http.sendString("POST", this.baseUrl + path, command, null, string.Empty);
				answered = this.http.Answered;
				succeeded = this.http.Succeeded;
				status = this.http.Outcome;
			}

			if (answered == false)
			{
				if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iPost " + path + " NO ANSWER");

				// A silent post marks the TV offline and arms a retry only when it was reachable,
				// so repeated commands against a missing TV do not keep resetting the timer.
				if (this.isReachable == true)
				{
					this.iSetOnline(false);
					this.iRetryIn(cRetrySeconds);
				}

				return false;
			}

			this.iWriteStandby();

			// Any answer goes through iWriteStandby first, and a refusal marks the credentials
			// rejected.
			if (status == HttpOutcome.Refused) this.iSetUnpaired();

			return succeeded;
		}

		void iWriteStandby()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iWriteStandby " + this.isReachable.ToString(CultureInfo.InvariantCulture));

			// An answer while marked unreachable but ready means the TV has come back, so a full
			// poll is queued.
			if (this.isReachable || this.ready == false || this.destroyed) return;

			this.iResume();
		}

		void iResume()
		{
			if (this.onConsole != null) this.onConsole("SOLNOTECPhilipsTV.iResume " + this.waking.ToString(CultureInfo.InvariantCulture));

			// Only one poll is queued until iPoll starts and clears waking.
			if (this.waking == true) return;

			this.waking = true;

			this.iPush(() => this.iPoll());
		}

		static JObject iObject(string value)
		{
			// Returns null when the text is not a JSON object.
			return SOLNOTECJson.parse(value) as JObject;
		}

		public static string text(JToken token)
		{
			// Missing tokens read as an empty string, which the callers compare against
			// string.Empty.
			return SOLNOTECJson.text(token, string.Empty, true);
		}
	}
}
