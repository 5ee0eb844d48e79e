// Stand-in for Unity.Cecil.Awesome, Unity's Cecil helpers: the type and method comparers.
using Mono.Cecil;

namespace Unity.Cecil.Awesome.Comparers;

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
        x.Name == y.Name && x.Parameters.Count == y.Parameters.Count && SameType(x.ReturnType, y.ReturnType)
        && x.Parameters.Zip(y.Parameters).All(p => SameType(p.First.ParameterType, p.Second.ParameterType));

    static bool SameType(TypeReference x, TypeReference y) =>
        x is GenericParameter || y is GenericParameter || x.FullName == y.FullName
        || (x.ContainsGenericParameter || y.ContainsGenericParameter) && x.GetElementType().FullName == y.GetElementType().FullName;
}
