/*
 * Sets up types and members that are called, overridden, left unused, named by reflection or
 * attributes, or reached only on a branch. The linker tests inspect which of these survive. Run
 * without arguments, Main prints the square's area and name, the library greeting, then Mods.Run's
 * result.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using TestLib;

interface IShape { int Area(); }

abstract class Shape : IShape
{
    public abstract int Area();
    public virtual string Name() => "shape";
    public virtual string Unused() => "unused";
}

[DebuggerDisplay("{Label}")]
class Square : Shape
{
    public int Side = 3;
    string Label => "square";
    public override int Area() => Side * Side;
    public override string Name() => "square";
    public override string Unused() => "square";
}

class UnusedType { }
class Reflected { }
class InArray { }
class Cell { }
class Never { public string Hi() => "never"; }
[Preserve] class Preserved { }
class PreserveAttribute : Attribute { }
class PreserveDependencyAttribute(string member) : Attribute { }
class Log : EventSource { public void Write(int x) => WriteEvent(1, x); }
static class Flags { public static bool Enabled => false; }
class Box { int v; public int V { get => v; set => v = value; } }

static class Mods
{
    static void Empty() { }
    static int Two() => 2;
    [System.Runtime.CompilerServices.ModuleInitializer] internal static void Init() { }

    [System.Security.SecurityCritical]
    public static string Run()
    {
        var box = new Box();
        box.V = Two();
        try { Empty(); } finally { Empty(); }
        // On 64-bit Unix this gives "True 8 False 2": Two() is 2, so the comparison with 30 is
        // false and box.V holds 2.
        return (Path.DirectorySeparatorChar == '/') + " " + IntPtr.Size + " " + (Two() == 30) + " " + box.V;
    }
}

class Program
{
    static Never never;

    [PreserveDependency("Depended")]
    static void Main(string[] args)
    {
        IShape shape = new Square();
        Console.WriteLine(shape.Area() + " " + ((Shape)shape).Name() + " " + new Lib().Greet() + " " + Mods.Run());
        // Enabled is always false, so Dead is never called, and a test expects Dead to be removed
        // unless ipconstprop is disabled.
        if (Flags.Enabled)
            Dead();
        // Runs only when arguments are given; the tests start the program with none, so these
        // references stay in the IL but never execute.
        if (args.Length > 0)
        {
            never.Hi();
            new Cell[1, 1].ToString();
            new Log().Write(1);
            Type.GetType("Reflected");
        }
    }

    static void Dead() { }
    static void Depended() { }
    /// <summary>
    /// The attribute names InArray only through its typeof argument.
    /// </summary>
    [NUnit.Framework.Test(typeof(InArray))] static void Test() { }
}

namespace NUnit.Framework
{
    class TestAttribute(params object[] types) : Attribute { }
}
