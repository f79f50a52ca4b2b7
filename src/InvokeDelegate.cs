using System;

namespace NationalInstruments.LabVIEW
{
	// --------------------------
	// InvokeDelegate
	// --------------------------
	internal delegate Object InvokeDelegate(object @object, object[] parameters);
}
