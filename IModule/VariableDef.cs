using System.Collections;

namespace CRDebug
{
	/// <summary>
	/// Variable types as DECL and SETV carry them; the numbers also index ODBCForm.sqlTypeMap.
	/// </summary>
	public enum DataType
	{
		String = 1,
		Float = 2,
		FloatVector = 3
	}

	public class VariableDef
	{
		public string name;
		public DataType type;
	}

	/// <summary>
	/// The declared variables, in the order of their columns after Frame.
	/// </summary>
	public class VariableDefCollection: CollectionBase
	{
		public void Add(string name, DataType type)
		{
			VariableDef def = new VariableDef();
			def.name = name;
			def.type = type;
			List.Add(def);
		}

		public VariableDef this[int index]
		{
			get { return (VariableDef) List[index]; }
		}
	}
}
