/*
 * A small class library whose public, internal, namespaced and overloaded members give the linker
 * types and members to keep or strip.
 */
namespace TestLib
{
    public class Lib
    {
        public string Greet() => "hello";
    }

    class Internal { }
    public class Embedded { }
    public class Wild1 { public int X; }
    public class Wild2 { }

    public class Members
    {
        public int P { get; set; }
        public void M(int x) { }
        public void M(string s) { }
    }
}

namespace TestLib.Ns
{
    public class InNs { }
}
