namespace System.Runtime.CompilerServices
{
	internal sealed partial class NullableAttribute
	{
		/// <summary>One flag per part of the annotated type: 0 oblivious, 1 not null, 2 nullable.</summary>
		public readonly byte[] NullableFlags;
	}
}
