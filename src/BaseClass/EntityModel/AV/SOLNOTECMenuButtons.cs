/*
 * Button capabilities of a media device: menu navigation, the media menu keys and relative
 * channel changes, each with the optional buttons it offers and the handlers of its keys.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
	/// <summary>
	/// A SOLNOTECDeviceCapabilities holds null for this class and the two below until a device
	/// assigns one, so readers must check before use. Each handler here is also null until set, and
	/// it receives the press kind.
	/// </summary>
	public class SOLNOTECMenuButton
	{
		public Boolean hasClear { get; set; }
		public Boolean hasExit { get; set; }
		public Boolean hasOptions { get; set; }
		public Boolean hasPopupMenu { get; set; }
		public Boolean hasTopMenu { get; set; }
		public Action<SOLNOTECCommandFunction> onUp { get; set; }
		public Action<SOLNOTECCommandFunction> onDown { get; set; }
		public Action<SOLNOTECCommandFunction> onLeft { get; set; }
		public Action<SOLNOTECCommandFunction> onRight { get; set; }
		public Action<SOLNOTECCommandFunction> onSelect { get; set; }
		public Action<SOLNOTECCommandFunction> onBack { get; set; }
		public Action<SOLNOTECCommandFunction> onHome { get; set; }
		public Action<SOLNOTECCommandFunction> onMenu { get; set; }
		public Action<SOLNOTECCommandFunction> onInfo { get; set; }
		public Action<SOLNOTECCommandFunction> onSettings { get; set; }
		public Action<SOLNOTECCommandFunction> onSearch { get; set; }
		public Action<SOLNOTECCommandFunction> onPageUp { get; set; }
		public Action<SOLNOTECCommandFunction> onPageDown { get; set; }
	}

	/// <summary>
	/// Unlike SOLNOTECMenuButton, the letter buttons, on-demand and video keys here are flags only,
	/// with no handler. Guide, subtitle, audio and the four color keys have handlers.
	/// </summary>
	public class SOLNOTECMediaMenuButton
	{
		public Boolean hasLetterButtonA { get; set; }
		public Boolean hasLetterButtonB { get; set; }
		public Boolean hasLetterButtonC { get; set; }
		public Boolean hasLetterButtonD { get; set; }
		public Boolean hasOnDemand { get; set; }
		public Boolean hasVideo { get; set; }
		public Action<SOLNOTECCommandFunction> onGuide { get; set; }
		public Action<SOLNOTECCommandFunction> onSubtitle { get; set; }
		public Action<SOLNOTECCommandFunction> onAudio { get; set; }
		public Action<SOLNOTECCommandFunction> onColorButtonRed { get; set; }
		public Action<SOLNOTECCommandFunction> onColorButtonGreen { get; set; }
		public Action<SOLNOTECCommandFunction> onColorButtonYellow { get; set; }
		public Action<SOLNOTECCommandFunction> onColorButtonBlue { get; set; }
	}

	/// <summary>
	/// Only onUp, onDown and onLast take presses. hasCurrent, hasName and hasSet are flags with no
	/// handler in this class.
	/// </summary>
	public class SOLNOTECMediaChannel
	{
		public Boolean hasCurrent { get; set; }
		public Boolean hasName { get; set; }
		public Boolean hasSet { get; set; }
		/// <summary>
		/// This onUp is a separate property from SOLNOTECMenuButton.onUp, so assigning one does not
		/// set the other.
		/// </summary>
		public Action<SOLNOTECCommandFunction> onUp { get; set; }
		public Action<SOLNOTECCommandFunction> onDown { get; set; }
		public Action<SOLNOTECCommandFunction> onLast { get; set; }
	}
}
