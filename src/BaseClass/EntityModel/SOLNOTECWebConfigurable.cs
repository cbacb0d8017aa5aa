/*
 * Holds an object's two web-configuration settings, a flag saying whether a URL exists and the URL
 * itself, through plain read-write properties with no checks.
 */
using Crestron.SimplSharp;
using System;
using System.Xml.Serialization;

namespace SOLNOTEC.BaseClass.EntityModel
{
	/// <summary>
	/// SOLNOTEC Web-Configurable Object
	/// </summary>
	[SOLNOTECApi("webConfigurable")]
	public class SOLNOTECWebConfigurable
	{
		/// <summary>
		/// The flag starts true and the URL starts empty, so callers are expected to set both.
		/// </summary>
		private bool _hasUrl = true;
        private String _url = String.Empty;

        public SOLNOTECWebConfigurable() { }
		
		/// <summary>
		/// Indicates that there is a URL that provides access to the web-configurable file.
		/// </summary>
		public Boolean hasUrl {
			get {
				return _hasUrl;
			}
			set {
				_hasUrl = value;
			}
		}
		/// <summary>
		/// The URL of the web-configurable HTML.
		/// </summary>
		public String url {
			get {
				return _url;
			}
			set {
				_url = value;
			}
		}		
	}
}
