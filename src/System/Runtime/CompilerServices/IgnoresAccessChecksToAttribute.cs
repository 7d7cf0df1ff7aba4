/*
 * Declares an assembly attribute that names assemblies whose non-public members this one may use.
 */
namespace System.Runtime.CompilerServices;

#pragma warning disable CS9113

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute;

#pragma warning restore
