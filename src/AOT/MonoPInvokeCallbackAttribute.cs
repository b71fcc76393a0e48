namespace AOT;

using System;

/// <summary>
/// Used to indicate to the compiler that a method should be callable from unmanaged code.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
sealed class MonoPInvokeCallbackAttribute : Attribute
{
	/// <summary>
	/// Used to indicate to the compiler that a method should be callable from unmanaged code.
	/// </summary>
	/// <param name="type">The callee type for the given callback.</param>
	public MonoPInvokeCallbackAttribute(Type type) { Type = type; }

	/// <summary>
	/// The callee type for the given callback.
	/// </summary>
	public Type Type { get; }
}
