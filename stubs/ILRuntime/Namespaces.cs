// Stand-in for ILRuntime: the generated bindings import ILRuntime.Reflection but name nothing
// in it; this keeps that namespace present.
namespace ILRuntime.Reflection
{
    internal static class NamespaceAnchor
    {
    }
}
