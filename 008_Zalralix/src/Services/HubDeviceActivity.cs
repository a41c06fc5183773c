using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Zalralix.Services;

/// <summary>
/// Which hub jobs are in flight, per device.
/// </summary>
public sealed class HubDeviceActivity {
	/// <summary>
	/// Device identifiers match regardless of case.
	/// </summary>
	private readonly ConcurrentDictionary<string, HubActivityKind> _busy = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// What the device is busy with, or null when it is free.
	/// </summary>
	public HubActivityKind? Of(string deviceId)
		=> _busy.TryGetValue(deviceId, out var kind) ? kind : null;

	public bool IsBusy(string deviceId)
		=> _busy.ContainsKey(deviceId);

	/// <summary>
	/// Marks the device busy until the returned scope is disposed.
	/// </summary>
	public IDisposable Begin(string deviceId, HubActivityKind kind) {
		// Overwrites any current activity for the device; the earlier scope's end then finds a
		// different kind and leaves this one in place.
		_busy[deviceId] = kind;
		Changed?.Invoke(deviceId);
		return new Activity(this, deviceId, kind);
	}

	private void End(string deviceId, HubActivityKind kind) {
		// Removes the entry only if it still holds this scope's kind, so ending a replaced
		// activity never frees the device from a newer one of another kind.
		if(_busy.TryRemove(new KeyValuePair<string, HubActivityKind>(deviceId, kind))) {
			Changed?.Invoke(deviceId);
		}
	}

	public event Action<string>? Changed;

	private sealed class Activity : IDisposable {
		private readonly HubDeviceActivity _owner;
		private readonly string _deviceId;
		private readonly HubActivityKind _kind;
		private int _disposed;

		public Activity(HubDeviceActivity owner, string deviceId, HubActivityKind kind) {
			_owner = owner;
			_deviceId = deviceId;
			_kind = kind;
		}

		public void Dispose() {
			// A second dispose, even from another thread, does nothing.
			if(Interlocked.Exchange(ref _disposed, 1) == 0) {
				_owner.End(_deviceId, _kind);
			}
		}
	}
}
