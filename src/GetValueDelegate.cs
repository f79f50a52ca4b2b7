using System;

namespace NationalInstruments.LabVIEW
{
	// --------------------------
	// GetValueDelegate
	// --------------------------
	internal delegate Object GetValueDelegate(object @object, object[] index);
}
