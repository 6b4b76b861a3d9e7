/*
 * Declares an internal, single-use, non-inherited attribute for structs, classes, interfaces,
 * methods and properties.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
