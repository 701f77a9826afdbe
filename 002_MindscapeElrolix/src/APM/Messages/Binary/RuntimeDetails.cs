using System;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
	/// <summary>
	/// dot net core details.
	/// </summary>
	public class DotNetCoreRuntimeDetails : IRuntimeDetails
	{
		/// <summary>
		/// Gets or sets the dot net core version.
		/// </summary>
		/// <value>The dot net core version.</value>
		public Version RuntimeVersion { get; set; }
	}
	
	/// <summary>
	/// dot net details.
	/// </summary>
	public class DotNetRuntimeDetails : IRuntimeDetails
	{
		/// <summary>
		/// Gets or sets the dot net version.
		/// </summary>
		/// <value>The dot net version.</value>
		public Version RuntimeVersion { get; set; }
	}
}
