using System.Data;
using System.Windows.Forms;

namespace CRDebug
{
	/// <summary>
	/// Messages sent to every plugin by DebuggerCore.SendPluginMessage.
	/// </summary>
	public enum PluginMessage
	{
		RESET
	}

	/// <summary>
	/// The plugin contract: MainForm creates the first type implementing it in each plugins/*.dll
	/// and adds the Panel from Create to its tab control.
	/// </summary>
	public interface IModule
	{
		Panel Create(DataTable table, VariableDefCollection varDefs);
		void Start();
		void Stop();
		void ProcessMessage(PluginMessage msg, object param);
	}
}
