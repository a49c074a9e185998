/*
 * Tracks a cradle device and its connection state without keeping the device alive, and mirrors
 * the device's state through its StateChanged event.
 */
using System;

namespace PeldaZo.Cradle
{
	[Obsolete("should be removed at some point", false)]
	internal class CradleDeviceInformation
	{
		/// <summary>
		/// A weak reference, so this holder does not keep the device from being collected; once it
		/// is collected, Device reads as null.
		/// </summary>
		private WeakReference _deviceReference;

		internal CradleDeviceInformation(CradleDevice device)
		{
			this.Device = device;
		}

		internal CradleDevice Device
		{
			get
			{
				if (_deviceReference == null
					|| !_deviceReference.IsAlive
					|| _deviceReference.Target == null)
				{
					return null;
				}
				else
				{
					return (CradleDevice)_deviceReference.Target;
				}
			}
			set
			{
				if (_deviceReference != null
					&& _deviceReference.IsAlive
					&& ReferenceEquals(_deviceReference.Target, value))
				{
					return;
				}

				// The subscription below lets State follow later device changes. A null device
				// resets State to NotConnected.
				_deviceReference = new WeakReference(value);

				if (value == null)
				{
					this.State = CradleState.NotConnected;
				}
				else
				{
					value.StateChanged += DeviceStateChanged;
					this.State = value.State;
				}
			}
		}
		internal CradleState State { get; set; }
		internal Guid Guid { get; set; }

		private void DeviceStateChanged(object o, CradleStateChangedEventArgs e)
		{
			this.State = e.NewState;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", Device, State);
		}
	}
}
