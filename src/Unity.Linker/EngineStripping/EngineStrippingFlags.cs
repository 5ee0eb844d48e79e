/*
 * Declares a flags enum of engine stripping options whose only defined value is None.
 */
namespace Unity.Linker.EngineStripping;

[Flags]
public enum EngineStrippingFlags { None = 0 }
