/*
 * Playback capability of a media device: its status, the content playing, which optional controls
 * it offers and the handlers of the transport buttons.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
	public enum SOLNOTECMediaPlaybackPlaybackStatus { Stop, Play, Pause }

	public class SOLNOTECMediaPlaybackContentInfo
	{
		public String Title { get; set; }
	}

	/// <summary>
	/// SOLNOTECDeviceCapabilities creates one instance with itself and never replaces it, so
	/// handlers assigned here stay attached.
	/// </summary>
	public class SOLNOTECMediaPlayback
	{
		/// <summary>
		/// status starts at Stop, the enum's zero member, so a playback whose status was never set
		/// reads as stopped.
		/// </summary>
		public SOLNOTECMediaPlaybackPlaybackStatus status { get; set; }
		/// <summary>
		/// contentInfo is null until assigned, so Title can only be reached after a null check.
		/// </summary>
		public SOLNOTECMediaPlaybackContentInfo contentInfo { get; set; }
		/// <summary>
		/// Each has flag is a plain bool that starts false. None is linked in code to a handler
		/// below, so setting a flag leaves any handler unset.
		/// </summary>
		public Boolean hasStatus { get; set; }
		public Boolean hasContentInfo { get; set; }
		public Boolean hasChapterPosition { get; set; }
		public Boolean hasPosition { get; set; }
		public Boolean hasRepeatMode { get; set; }
		public Boolean hasShuffleMode { get; set; }
		public Boolean hasEject { get; set; }
		public Boolean hasFavorite { get; set; }
		public Boolean hasFirst { get; set; }
		public Boolean hasLast { get; set; }
		public Boolean hasLive { get; set; }
		public Boolean hasNextDisc { get; set; }
		public Boolean hasPreviousDisc { get; set; }
		public Boolean hasRecord { get; set; }
		public Boolean hasRepeat { get; set; }
		public Boolean hasReplay { get; set; }
		public Boolean hasSelectItem { get; set; }
		public Boolean hasSetRepeatMode { get; set; }
		public Boolean hasSetShuffleMode { get; set; }
		public Boolean hasShuffle { get; set; }
		public Boolean hasSpeedSlow { get; set; }
		public Boolean hasUserFeedbackNegative { get; set; }
		public Boolean hasUserFeedbackPositive { get; set; }
		/// <summary>
		/// Each handler is null until assigned, so invoking an unset one throws
		/// NullReferenceException unless it is called through ?.Invoke. The argument is the press
		/// kind: Low, High or Pulse.
		/// </summary>
		public Action<SOLNOTECCommandFunction> onPlay { get; set; }
		public Action<SOLNOTECCommandFunction> onPause { get; set; }
		public Action<SOLNOTECCommandFunction> onTogglePlayPause { get; set; }
		public Action<SOLNOTECCommandFunction> onStop { get; set; }
		public Action<SOLNOTECCommandFunction> onNext { get; set; }
		public Action<SOLNOTECCommandFunction> onPrevious { get; set; }
		public Action<SOLNOTECCommandFunction> onForwardSkip { get; set; }
		public Action<SOLNOTECCommandFunction> onReverseSkip { get; set; }
		public Action<SOLNOTECCommandFunction> onForwardScan { get; set; }
		public Action<SOLNOTECCommandFunction> onReverseScan { get; set; }
	}
}
