/*
 * Callback signatures for declaring typed variables, setting values, adding rows.
 */
namespace CRDebug
{
	internal delegate void AddVariableProc(string name, DataType type);
	internal delegate void SetValueProc(string name, object value);
	internal delegate void AddRowProc();
}
