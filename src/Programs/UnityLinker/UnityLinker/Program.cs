/*
 * Runs the Unity linker driver on the command-line arguments, muting console output when Silent is
 * set.
 */
using Unity.Linker;

var driver = new UnityDriver(args);
if (LinkerOptions.Silent)
    Console.SetOut(TextWriter.Null);
return driver.RunDriver();
