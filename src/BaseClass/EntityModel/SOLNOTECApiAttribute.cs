/*
 * Marks a class of the entity model with the name under which it is published to the host.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class SOLNOTECApiAttribute : Attribute
	{
		public SOLNOTECApiAttribute(string name) { this.name = name; }

		/// <summary>
		/// The name the class is published under.
		/// </summary>
		public String name { get; }
	}
}
