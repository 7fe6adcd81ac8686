using System;
using Renlelix;

namespace Spelfiches.Models
{
	/// <summary>
	/// Maps to the "nieuws" class in the cloud store.
	/// </summary>
	[NKClassName("nieuws")]
	public class News : NKObject
	{
		public News()
		{
		}
	}
}
