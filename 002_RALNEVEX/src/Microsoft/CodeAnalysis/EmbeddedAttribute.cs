using System;

namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Marker attribute with no members; applying it needs only the parameterless constructor.
	/// </summary>
	internal sealed class EmbeddedAttribute : Attribute
	{
		public EmbeddedAttribute()
		{
		}
	}
}
