// Stand-in for Unity.Cecil.Awesome, Unity's Cecil helpers: the type and method comparers.

namespace Unity.Cecil.Awesome.Comparers;

/// <summary>
/// Types match by full name alone; methods match by declaring type, name, parameter count and
/// types, where a generic parameter matches any type.
/// </summary>
public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
{
    public bool Equals(TypeReference x, TypeReference y) => x?.FullName == y?.FullName;
    public int GetHashCode(TypeReference obj) => obj.FullName.GetHashCode();
}

public class MethodReferenceComparer : IEqualityComparer<MethodReference>
{
    public bool Equals(MethodReference x, MethodReference y) => x.DeclaringType.FullName == y.DeclaringType.FullName && SignatureEquals(x, y);
    public int GetHashCode(MethodReference obj) => obj.Name.GetHashCode();

    public static bool SignatureEquals(MethodReference x, MethodReference y) =>
        x.Name == y.Name && x.Parameters.Count == y.Parameters.Count && x.Parameters.Select(p => p.ParameterType).Append(x.ReturnType)
            .Zip(y.Parameters.Select(p => p.ParameterType).Append(y.ReturnType)).All(p => p.First is GenericParameter || p.Second is GenericParameter
                || p.First.FullName == p.Second.FullName || (p.First.ContainsGenericParameter || p.Second.ContainsGenericParameter) && p.First.GetElementType().FullName == p.Second.GetElementType().FullName);
}
