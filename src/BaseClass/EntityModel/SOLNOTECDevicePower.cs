/*
 * Power capability of a device: its reported state and the handlers that turn it on, off or over.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
	/// <summary>
	/// How a command button is pressed: held down (High), let go (Low) or pressed once (Pulse).
	/// </summary>
	public enum SOLNOTECCommandFunction { Low, High, Pulse }

	public enum SOLNOTECDevicePowerState { Off, On, Standby }

	public class SOLNOTECDevicePower
	{
		public SOLNOTECDevicePowerState state { get; set; }
		public Action onOn { get; set; }
		public Action onOff { get; set; }
		public Action onToggle { get; set; }
	}
}
