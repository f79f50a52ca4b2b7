namespace NationalInstruments.LabVIEW
{
	// --------------------------
	// SetValueDelegate
	// --------------------------
	internal delegate void SetValueDelegate(object @object, object value, object[] index);
}
