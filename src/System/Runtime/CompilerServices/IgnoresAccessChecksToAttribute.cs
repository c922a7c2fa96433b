/*
 * Declares the attribute the .NET runtime reads to let an assembly reach another assembly's
 * non-public members.
 */
namespace System.Runtime.CompilerServices
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal sealed class IgnoresAccessChecksToAttribute : Attribute
  {
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
  }
}
