using System.Globalization;
using System.Text;

namespace CRDebug
{
	/// <summary>
	/// A FloatVector cell. ToString gives the elements separated by spaces, independent of culture,
	/// and FromString reads that text back.
	/// </summary>
	public class FloatVector
	{
		public float[] v;

		public FloatVector(int nElements)
		{
			v = new float[nElements];
		}

		public static FloatVector FromString(string s)
		{
			string[] parts = s.Trim().Split(' ');
			if (parts[0].Length == 0)
				return new FloatVector(0);
			FloatVector fvec = new FloatVector(parts.Length);
			for (int i = 0; i < parts.Length; i++)
				fvec.v[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
			return fvec;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < v.Length; i++)
			{
				if (i > 0)
					sb.Append(' ');
				sb.Append(v[i].ToString("R", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}
	}
}
