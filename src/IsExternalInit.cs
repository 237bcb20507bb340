namespace System.Runtime.CompilerServices
{
	/// <summary>
	///     netstandard2.0 lacks this marker type, and the compiler needs it for the init-only members of
	///     ScreenNotifier's readonly record struct.
	/// </summary>
	internal static class IsExternalInit
	{
	}
}
