/*
 * Bit flags that choose which assembly caches a Fusion enumeration covers.
 */
using System;

namespace NationalInstruments.LabVIEW.Fusion {
	// --------------------------
	// AssemblyCacheFlags
	// --------------------------
	[Flags()]
	internal enum AssemblyCacheFlags
	{
		DOWNLOAD = 4,
		GAC = 2,
		ZAP = 1
	}
}
