/*
 * Starts the program through Ui.Start with chosen plug-in files and checks the main window:
 * plug-in loading and its log, the Table tab following the shared capture table, and the exit
 * confirmation answered by a Box.
 */
using System.Data;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CRDebug.Tests
{
	public class MainFormTests
	{
		[Fact]
		public void StartLoadsEachPluginAndSkipsOneThatFails()
		{
			string broken = Path.GetTempFileName() + ".dll";
			// A text file named .dll cannot load as an assembly, so it exercises the error path.
			File.WriteAllText(broken, "no assembly");
			MainForm form = Ui.Start(broken, Ui.TableViewDll);
			try
			{
				string log = Ui.Log(form);
				Assert.Contains("Error loading plugin plugins/" + Path.GetFileName(broken), log);
				Assert.Contains("Loading plugin: plugins/TableView.dll", log);
				Assert.EndsWith("CRDebug initialized!\r\n", log);
				Assert.Equal("CRDebug v2.0", form.Text);
				// Tab 0 belongs to TableView, so the broken file added no tab before it.
				Assert.Equal("Table", Ui.Get<TabControl>(form, "tabControl").TabPages[0].Text);
			}
			finally { Ui.Stop(form); }
		}

		[Fact]
		public void PluginTabShowsTheCaptureTable()
		{
			MainForm form = Ui.Start(Ui.TableViewDll);
			try
			{
				DataGrid grid = (DataGrid) Ui.Get<TabControl>(form, "tabControl").TabPages[0].Controls[0];
				DebuggerCore.DT_Clear();
				DebuggerCore.DT_AddColumn("speed", DataType.Float);
				DebuggerCore.DT_NewRow();
				DebuggerCore.DT_SetValue("speed", 1.5f);
				DebuggerCore.DT_NewRow();
				DebuggerCore.DT_SetValue("speed", 2.5f);
				Application.DoEvents();
				// Column 0 is Frame, so grid[1, 1] is the second row's speed.
				Assert.Equal(2.5f, grid[1, 1]);

				// a new activation clears it, and the next session's columns show
				DebuggerCore.DT_Clear();
				DebuggerCore.DT_AddColumn("label", DataType.String);
				DebuggerCore.DT_NewRow();
				DebuggerCore.DT_SetValue("label", "new");
				Application.DoEvents();
				Assert.Equal("new", grid[0, 1]);
			}
			finally { Ui.Stop(form); }
		}

		[Fact]
		public void ExitAsksFirstAndCancelKeepsTheWindowOpen()
		{
			MainForm form = Ui.Start();
			// The Box must exist before the click, since the confirmation is modal; Cancel must
			// leave the form shown.
			Box box = new Box(DialogResult.Cancel);
			Ui.Click(form, "OnMenuCommand", "c_FileMenu_Exit");
			Assert.Equal("Are you sure you want to exit?", box.Text);
			Assert.True(form.Visible);

			new Box(DialogResult.OK);
			Ui.Click(form, "OnMenuCommand", "c_FileMenu_Exit");
			Ui.Until(delegate { return form.IsDisposed; });
		}
	}
}
