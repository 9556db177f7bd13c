using System;
using System.Threading;
using Resto.Front.Api.GarvaVex.Logger;

namespace Resto.Front.Api.GarvaVex.Helpers {
	/// <summary>
	/// Runs one action after a delay; while a timer is pending, further Delay calls are ignored
	/// rather than restarting or queuing.
	/// </summary>
	class DelayAction {
		private static readonly PluginLogger _logger = new PluginLogger("DelayAction");

		private Timer timer;

		private TimeSpan delay;

		public DelayAction(TimeSpan delay) {
			this.delay = delay;
		}

		public void Delay(Action action) {
			// CompareExchange installs the new timer only when none exists, and only an installed
			// timer is started; a period of -1 ms makes it fire once.
			var newTimer = new Timer(_ => Execute(action));
			if(Interlocked.CompareExchange(ref timer, newTimer, null) == null)
				newTimer.Change(this.delay, TimeSpan.FromMilliseconds(-1));
			else
				newTimer.Dispose();
		}

		public void Dispose() {
			StopTimer();
		}

		private void Execute(Action action) {
			try {
				action();
			}
			catch (Exception e) {
				_logger.SignedError($"Error on execute delay action '{action.Method.Name}'", e);
			}
			finally {
				// Clearing the timer here lets the next Delay call schedule again, even when the
				// action threw.
				StopTimer();
			}
		}

		private void StopTimer() {
			Interlocked.Exchange(ref timer, null)?.Dispose();
		}
	}
}
