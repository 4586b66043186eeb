/*
 * Runs an extension's link on a background thread, one after another. A link that throws is
 * tried again after cRetrySeconds until it succeeds or a new link replaces it. A link asked for
 * while an earlier one still runs marks its key in the owner's errors with the retry marker, which
 * the first apply pass strips, so the link in progress does not show as an error.
 */
using SOLNOTEC.SDK.Extension;
using System;
using System.Threading;

namespace SOLNOTEC.SDK.Host {
	public class CPLLCSDKLinker : IDisposable {
		public const string retry = "SOLNOTEC.SDK.Host.CPLLCSDKExtension.retry";
		public const int cRetrySeconds = 10;

		public Func<Action<string>> console;
		public Action<string, Exception> onException;

		private readonly ICPLLCOwner owner;
		private readonly string prefix;
		private readonly string module;
		private readonly object padlock = new object();
		private Thread thread;
		private Timer again;
		private bool disposed;

		/// <summary>Key of the latest link asked for.</summary>
		public string linkedKey { get; private set; } = string.Empty;
		/// <summary>True from a link's start until one succeeds.</summary>
		public bool isRetrying { get; private set; }

		public CPLLCSDKLinker(ICPLLCOwner owner, string prefix, string module) {
			this.owner = owner;
			this.prefix = prefix;
			this.module = module;
		}

		public void linkInBackground(string key, Action link) {
			lock (padlock) {
				if (disposed) { return; }
				again?.Dispose();
				again = null;
				var previous = thread;
				if (previous != null && previous.IsAlive) { owner.eDict[key] = retry; }
				linkedKey = key;
				isRetrying = true;
				thread = new Thread(() => { previous?.Join(); run(key, link); }) { IsBackground = true, Name = module + " link" };
				thread.Start();
			}
		}

		/// <summary>Runs the latest link again after cRetrySeconds.</summary>
		public void linkAgain(Action link) {
			lock (padlock) {
				if (disposed) { return; }
				isRetrying = true;
				again?.Dispose();
				var key = linkedKey;
				again = new Timer(_ => run(key, link), null, cRetrySeconds * 1000, Timeout.Infinite);
			}
		}

		public void linkDone() {
			lock (padlock) {
				isRetrying = false;
				again?.Dispose();
				again = null;
			}
		}

		private void run(string key, Action link) {
			if (disposed || key != linkedKey) { return; }
			try {
				console?.Invoke()?.Invoke(prefix + "run " + key);
				link();
				if (key == linkedKey) { linkDone(); }
			}
			catch (Exception ex) {
				onException?.Invoke(prefix + "run", ex);
				if (key == linkedKey) { linkAgain(link); }
			}
		}

		public void Dispose() {
			lock (padlock) {
				disposed = true;
				again?.Dispose();
				again = null;
			}
		}
	}
}
