/*
 * A flag that is set while a file of the given name exists in the given directory. Start watches
 * the directory and raises onChanged when the file appears or goes; a watch error goes to
 * onException. Dispose stops the watch.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support {
	public class SOLNOTECFileFlag : IDisposable {
		public Action<bool> onChanged;
		public Action<string, Exception> onException;

		private readonly string directory;
		private readonly string name;
		private FileSystemWatcher watcher;
		private bool lastSet;
		private readonly object changeLock = new object();

		public bool isSet { get { return File.Exists(Path.Combine(directory, name)); } }

		public SOLNOTECFileFlag(string directory, string name) {
			this.directory = directory;
			this.name = name;
		}

		public void Start() {
			try {
				lastSet = isSet;
				watcher = new FileSystemWatcher(directory, name);
				watcher.Created += (s, e) => Changed();
				watcher.Deleted += (s, e) => Changed();
				watcher.Renamed += (s, e) => Changed();
				watcher.Error += (s, e) => onException?.Invoke($"watch {name}", e.GetException());
				watcher.EnableRaisingEvents = true;
			}
			catch (Exception e) {
				onException?.Invoke($"watch {name}", e);
			}
		}

		private void Changed() {
			bool set;
			lock (changeLock) {
				set = isSet;
				if (set == lastSet)
					return;
				lastSet = set;
			}
			onChanged?.Invoke(set);
		}

		public void Dispose() {
			watcher?.Dispose();
			watcher = null;
		}
	}
}
