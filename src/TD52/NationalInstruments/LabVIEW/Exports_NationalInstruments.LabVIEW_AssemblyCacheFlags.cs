using System;

namespace c {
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
