/*
 * Routing capability of a media device: its nodes, connectors, the routes each output can take
 * and the routes that are active, each kept by key.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel.AV
{
	/// <summary>
	/// Tags what a node or connector carries. A list may hold both Video and Audio. The list may
	/// also be null, since neither class creates it.
	/// </summary>
	public enum SOLNOTECMediaDeviceContentAttribute { Video, Audio }

	public enum SOLNOTECMediaDeviceConnectorType { Hdmi }

	public class SOLNOTECMediaDeviceNode
	{
		/// <summary>
		/// Entity is typed object, so any value fits, and a reader must cast it back to whatever
		/// was stored.
		/// </summary>
		public object Entity { get; set; }
		public String Name { get; set; }
		public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
		public String SubContainerId { get; set; }
	}

	public class SOLNOTECMediaDeviceConnector
	{
		public String Name { get; set; }
		/// <summary>
		/// Node and Group are plain strings; nothing here ties them to a key of
		/// SOLNOTECMediaDevice.nodes.
		/// </summary>
		public String Node { get; set; }
		public String Group { get; set; }
		public String SlotLabel { get; set; }
		public SOLNOTECMediaDeviceConnectorType Type { get; set; }
		public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
	}

	public class SOLNOTECMediaDeviceAvailableRoute
	{
		/// <summary>
		/// Both source lists start null, so an empty list and an unset one are different states to
		/// a reader.
		/// </summary>
		public List<String> VideoSources { get; set; }
		public List<String> AudioSources { get; set; }
		public Boolean PermanentlyActive { get; set; }
	}

	public class SOLNOTECMediaDeviceActiveRoute
	{
		public String Video { get; set; }
		public String Audio { get; set; }
	}

	public class SOLNOTECMediaDevice
	{
		public Boolean hasNodeSubContainers { get; set; }
		public Boolean hasRoute { get; set; }
		/// <summary>
		/// The four dictionaries are created with the device and are get-only, so they are never
		/// null and are filled in place. Keys match case-sensitively, so "Hdmi1" and "hdmi1" are
		/// two entries.
		/// </summary>
		public Dictionary<String, SOLNOTECMediaDeviceNode> nodes { get; } = new Dictionary<String, SOLNOTECMediaDeviceNode>();
		public Dictionary<String, SOLNOTECMediaDeviceConnector> connectors { get; } = new Dictionary<String, SOLNOTECMediaDeviceConnector>();
		public Dictionary<String, SOLNOTECMediaDeviceAvailableRoute> availableRoutes { get; } = new Dictionary<String, SOLNOTECMediaDeviceAvailableRoute>();
		public Dictionary<String, SOLNOTECMediaDeviceActiveRoute> activeRoutes { get; } = new Dictionary<String, SOLNOTECMediaDeviceActiveRoute>();
	}
}
