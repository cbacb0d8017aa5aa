/*
 * The device model the drivers publish to the host: a base device with its identity, availability
 * and logging hooks; a video server device that adds its capabilities; and the device of a list of
 * buttons, whose state is changed through mutate so each change is seen whole.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDevice
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public int Number { get; set; }
		public String Name { get; set; } = String.Empty;
		public String Manufacturer { get; set; } = String.Empty;
		public String Model { get; set; } = String.Empty;
		public Boolean isAvailable { get; set; }
	}

	/// <summary>
	/// The capabilities of a video server; power, media routing and playback are always there, the
	/// button capabilities are set by the device that offers them.
	/// </summary>
	public class SOLNOTECDeviceCapabilities
	{
		public SOLNOTECDevicePower devicePower { get; } = new SOLNOTECDevicePower();
		public SOLNOTECMediaDevice mediaDevice { get; } = new SOLNOTECMediaDevice();
		public SOLNOTECMediaPlayback mediaPlayback { get; } = new SOLNOTECMediaPlayback();
		public SOLNOTECMenuButton menuButton { get; set; }
		public SOLNOTECMediaMenuButton mediaMenuButton { get; set; }
		public SOLNOTECMediaChannel mediaChannel { get; set; }
	}

	public class SOLNOTECVideoServerDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECDeviceCapabilities Capabilities { get; } = new SOLNOTECDeviceCapabilities();
	}

	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		/// <summary>
		/// Raised after each mutate, outside the lock.
		/// </summary>
		public Action<SOLNOTECListButtonsDevice> onChanged;
		private readonly object _lock = new object();

		public String URL { get; set; } = String.Empty;
		public String coverType { get; set; } = String.Empty;
		public AvailabilityState availabilityState { get; set; } = AvailabilityState.OFFLINE;

		/// <summary>
		/// Applies a change under the device's lock, so concurrent changes never interleave.
		/// </summary>
		public void mutate(Action<SOLNOTECListButtonsDevice> change)
		{
			lock (_lock) change(this);
			onChanged?.Invoke(this);
		}
	}
}
