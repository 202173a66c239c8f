/*
 * Round-trips the capture table through an ODBC database by clicking ODBCForm's own buttons.
 * Connect opens the form and its connection. Answer clicks a button while a Box accepts the
 * resulting MessageBox, then returns its text, so each check reads the form's verdict. The first
 * test saves a table, reads its schema row from CRDTableInfo directly, clears the table and
 * retrieves it; the second checks the refusals.
 */
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CRDebug.Tests
{
	// Needs MariaDB and the DSN Datastor, which setup.sh installs and starts.
	public class OdbcTests
	{
		const string Dsn = "Dsn=Datastor;Uid=admin;Pwd=";

		static ODBCForm Connect()
		{
			ODBCForm odbc = new ODBCForm();
			odbc.Show();
			Ui.Click(odbc, "OnButtonClicked", "c_btnConn");
			return odbc;
		}

		static string Answer(ODBCForm odbc, string button)
		{
			// The Box is armed before the click, because the MessageBox is modal and the click
			// returns only after the Box has answered it.
			Box box = new Box(DialogResult.OK);
			Ui.Click(odbc, "OnButtonClicked", button);
			return box.Text;
		}

		[Fact]
		public void InsertAndRetrieveTheCaptureTable()
		{
			MainForm form = Ui.Start();
			OdbcConnection db = new OdbcConnection(Dsn);
			db.Open();
			// Dropping CRDTableInfo first means the schema row read below can only come from this
			// run's insert.
			new OdbcCommand("DROP TABLE IF EXISTS CRDTableInfo", db).ExecuteNonQuery();
			try
			{
				DebuggerCore.DT_Clear();
				DebuggerCore.DT_AddColumn("label", DataType.String);
				DebuggerCore.DT_AddColumn("speed", DataType.Float);
				DebuggerCore.DT_AddColumn("pos", DataType.FloatVector);
				for (int f = 0; f < 3; f++)
				{
					DebuggerCore.DT_NewRow();
					FloatVector pos = new FloatVector(2);
					// Frame f gets pos {f + 0.125, -f}, so frame 2 reads back as {2.125, -2}.
					pos.v[0] = f + 0.125f;
					pos.v[1] = -f;
					DebuggerCore.DT_SetValue("label", "frame " + f);
					// frame 0 leaves speed unset
					if (f > 0)
						DebuggerCore.DT_SetValue("speed", f * 1.5f);
					DebuggerCore.DT_SetValue("pos", pos);
				}

				// The last frame number is kept to check that retrieve brings the same value back.
				object lastFrame = DebuggerCore.dataTable.Rows[2]["Frame"];
				ODBCForm odbc = Connect();
				Ui.Get<ComboBox>(odbc, "c_tables").Text = "crd_run";
				// numbers are saved the same under a culture with a decimal comma
				CultureInfo culture = Thread.CurrentThread.CurrentCulture;
				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				try { Assert.Equal("All data sucessfully inserted!", Answer(odbc, "c_btnSend")); }
				finally { Thread.CurrentThread.CurrentCulture = culture; }
				odbc.Close();
				Assert.EndsWith("Data connection closed...\r\n", Ui.Log(form));
				// The schema lists each column after Frame as name and type, each followed by a
				// semicolon.
				Assert.Equal("label String;speed Float;pos FloatVector;",
					new OdbcCommand("SELECT TableSchema FROM CRDTableInfo WHERE TableName = 'crd_run'", db).ExecuteScalar());

				// Clearing first makes every value checked below come from the retrieve.
				DebuggerCore.DT_Clear();
				odbc = Connect();
				ComboBox tables = Ui.Get<ComboBox>(odbc, "c_tables");
				Assert.True(tables.Items.Contains("crd_run"));
				tables.Text = "crd_run";
				Assert.Equal("Data successfully retrieved!", Answer(odbc, "c_btnRetr"));
				odbc.Close();

				DataTable table = DebuggerCore.dataTable;
				Assert.Equal(3, table.Rows.Count);
				Assert.Equal(lastFrame, table.Rows[2]["Frame"]);
				Assert.Equal("frame 1", table.Rows[1]["label"]);
				// Frame 2's speed was 2 × 1.5 = 3, and frame 0's, never set, comes back as DBNull.
				Assert.Equal(3f, table.Rows[2]["speed"]);
				Assert.Equal(System.DBNull.Value, table.Rows[0]["speed"]);
				Assert.Equal(new float[] {2.125f, -2f}, ((FloatVector) table.Rows[2]["pos"]).v);
				Assert.Equal(typeof(FloatVector), table.Columns["pos"].DataType);
			}
			finally { db.Close(); Ui.Stop(form); }
		}

		[Fact]
		public void RefusesWhatCannotBeSavedOrFound()
		{
			MainForm form = Ui.Start();
			try
			{
				DebuggerCore.DT_Clear();
				ODBCForm odbc = new ODBCForm();
				odbc.Show();
				// not connected: a refusal that ran any SQL would fail on the missing connection
				Assert.Equal("Data table is empty - nothing to insert!", Answer(odbc, "c_btnSend"));
				// With one row the empty-table check passes, so the missing name is the next
				// refusal.
				DebuggerCore.DT_NewRow();
				Assert.Equal("Please enter name of the destination table first.", Answer(odbc, "c_btnSend"));
				Assert.Equal("Please specify the source table first.", Answer(odbc, "c_btnRetr"));
				Ui.Get<ComboBox>(odbc, "c_tables").Text = "two words";
				Assert.Equal("Table name may contain only letters, digits and underscores.", Answer(odbc, "c_btnSend"));
				Assert.Equal("Table name may contain only letters, digits and underscores.", Answer(odbc, "c_btnRetr"));
				// A key with no value is refused by the connection string parser; the unknown DSN
				// below is refused by the ODBC driver manager.
				Ui.Get<ComboBox>(odbc, "c_connStr").Text = "Dsn=Datastor;Uid";
				Assert.Contains("Format of the initialization string", Answer(odbc, "c_btnConn"));
				Ui.Get<ComboBox>(odbc, "c_connStr").Text = "Dsn=NoSuchSource";
				Assert.Contains("Data source name not found", Answer(odbc, "c_btnConn"));
				odbc.Close();

				odbc = Connect();
				Ui.Get<ComboBox>(odbc, "c_tables").Text = "no_such_table";
				Assert.Equal("Specified table does not exist", Answer(odbc, "c_btnRetr"));
				odbc.Close();
			}
			finally { Ui.Stop(form); }
		}
	}
}
