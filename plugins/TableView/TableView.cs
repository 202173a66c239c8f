using System.Data;
using System.Windows.Forms;

namespace CRDebug
{
	/// <summary>
	/// The "Table" tab: a grid bound to the shared capture table, so it follows each session,
	/// activation and retrieve by itself.
	/// </summary>
	public class TableView: IModule
	{
		public Panel Create(DataTable table, VariableDefCollection varDefs)
		{
			TabPage page = new TabPage("Table");
			DataGrid grid = new DataGrid();
			grid.Dock = DockStyle.Fill;
			grid.DataSource = table;
			page.Controls.Add(grid);
			return page;
		}

		public void Start() {}

		public void Stop() {}

		public void ProcessMessage(PluginMessage msg, object param) {}
	}
}
