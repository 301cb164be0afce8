using System;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullableAttribute : Attribute
	{
		public NullableAttribute(byte c)
		{
			// A single flag is wrapped in a one-element array, so NullableFlags is always an array
			// whichever constructor is used.
			NullableFlags = new byte[]
			{
				c
			};
		}

		/// <summary>
		/// Stores the caller's array as is, with one flag per part of the annotated type.
		/// </summary>
		public NullableAttribute(byte[] c)
		{
			NullableFlags = c;
		}
	}
}
