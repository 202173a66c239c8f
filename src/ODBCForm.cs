/*
 * Moves the debugger's recorded data table to and from an ODBC data source through a small dialog.
 * Connect opens a connection from the chosen or typed string, makes sure a CRDTableInfo table
 * exists, lists the table names it holds, and then enables the other actions. Insert recreates the
 * named table from DebuggerCore.varDefs, writes every data-table row through parameters, and
 * stores a schema string of name and type pairs in CRDTableInfo. Retrieve reads that schema back
 * to rebuild DebuggerCore's columns, then loads each row and converts its cells by the recorded
 * type. Both actions share the connection, which is closed when the form closes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.Data.Odbc;

namespace CRDebug
{
	public class ODBCForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button c_btnConn;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox c_tables;
		private System.Windows.Forms.Button c_btnSend;
		private System.Windows.Forms.Button c_btnRetr;
		/// <summary>
		/// Set by Connect and used by every later query; it stays null until a Connect attempt gets
		/// past the constructor.
		/// </summary>
		private OdbcConnection conn;
		private OdbcDataAdapter adapter;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ComboBox c_connStr;
		private System.Windows.Forms.Button c_btnClose;

		/// <summary>
		/// Presets for the combo box; Connect reads c_connStr.Text, so an edited string is used as
		/// typed.
		/// </summary>
		private string[] connStrings = {
			"Dsn=Datastor;Uid=admin;Pwd=",
			"Driver={SQL Server};Server=;Database=;Uid=;Pwd=",
			"Driver={Microsoft ODBC for Oracle};Server=OracleServer.world;Uid=;Pwd="
		};

		/// <summary>
		/// Indexed by the integer value of a variable's DataType, so its order must follow that
		/// enum's values.
		/// </summary>
		private string[] sqlTypeMap = {
			"",
			"VARCHAR(250)",
			"FLOAT",
			"VARCHAR(255)"
		};

		public ODBCForm()
		{
			InitializeComponent();

			// Binding the array and selecting index 0 shows the first preset at startup.
			c_connStr.DataSource = connStrings;
			c_connStr.SelectedIndex = 0;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Table names are spliced into SQL text rather than passed as parameters, so callers check
		/// them here first. An empty name passes, which is why both callers test the length
		/// beforehand.
		/// </summary>
		private static bool IsValidTableName(string name)
		{
			foreach (char ch in name)
				if (!char.IsLetterOrDigit(ch) && ch != '_')
					return false;
			return true;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.c_btnConn = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.c_btnRetr = new System.Windows.Forms.Button();
			this.c_btnSend = new System.Windows.Forms.Button();
			this.c_tables = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.c_connStr = new System.Windows.Forms.ComboBox();
			this.c_btnClose = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 20);
			this.label1.TabIndex = 0;
			this.label1.Text = "Connection string:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// c_btnConn
			// 
			this.c_btnConn.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.c_btnConn.Location = new System.Drawing.Point(296, 8);
			this.c_btnConn.Name = "c_btnConn";
			this.c_btnConn.Size = new System.Drawing.Size(72, 20);
			this.c_btnConn.TabIndex = 2;
			this.c_btnConn.Text = "Connect";
			this.c_btnConn.Click += new System.EventHandler(this.OnButtonClicked);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.c_btnRetr,
																					this.c_btnSend,
																					this.c_tables,
																					this.label2});
			this.groupBox1.Location = new System.Drawing.Point(0, 32);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(368, 72);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Actions";
			// 
			// c_btnRetr
			// 
			this.c_btnRetr.Enabled = false;
			this.c_btnRetr.Location = new System.Drawing.Point(176, 40);
			this.c_btnRetr.Name = "c_btnRetr";
			this.c_btnRetr.Size = new System.Drawing.Size(88, 23);
			this.c_btnRetr.TabIndex = 3;
			this.c_btnRetr.Text = "Retrieve Data";
			this.c_btnRetr.Click += new System.EventHandler(this.OnButtonClicked);
			// 
			// c_btnSend
			// 
			this.c_btnSend.Enabled = false;
			this.c_btnSend.Location = new System.Drawing.Point(88, 40);
			this.c_btnSend.Name = "c_btnSend";
			this.c_btnSend.Size = new System.Drawing.Size(88, 23);
			this.c_btnSend.TabIndex = 2;
			this.c_btnSend.Text = "Insert Data";
			this.c_btnSend.Click += new System.EventHandler(this.OnButtonClicked);
			// 
			// c_tables
			// 
			this.c_tables.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.c_tables.Enabled = false;
			this.c_tables.Location = new System.Drawing.Point(136, 16);
			this.c_tables.Name = "c_tables";
			this.c_tables.Size = new System.Drawing.Size(216, 21);
			this.c_tables.TabIndex = 1;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(128, 21);
			this.label2.TabIndex = 0;
			this.label2.Text = "Table name:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// c_connStr
			// 
			this.c_connStr.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.c_connStr.Location = new System.Drawing.Point(96, 8);
			this.c_connStr.Name = "c_connStr";
			this.c_connStr.Size = new System.Drawing.Size(200, 21);
			this.c_connStr.TabIndex = 4;
			// 
			// c_btnClose
			// 
			this.c_btnClose.Location = new System.Drawing.Point(147, 112);
			this.c_btnClose.Name = "c_btnClose";
			this.c_btnClose.TabIndex = 5;
			this.c_btnClose.Text = "Close";
			this.c_btnClose.Click += new System.EventHandler(this.OnButtonClicked);
			// 
			// ODBCForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(368, 136);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.c_btnClose,
																		  this.c_connStr,
																		  this.groupBox1,
																		  this.c_btnConn,
																		  this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "ODBCForm";
			this.Text = "ODBC Connection";
			this.Closed += new System.EventHandler(this.OnClosed);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region events
		/// <summary>
		/// A single handler serves all four buttons and picks the action by comparing sender.
		/// </summary>
		private void OnButtonClicked(object sender, System.EventArgs e)
		{
			// Connect to data source
			if (sender == c_btnConn)
			{
				try
				{
					// The field is assigned before Open so that the catch below can close a
					// connection that was created but failed later.
					conn = new OdbcConnection(c_connStr.Text);
					adapter = new OdbcDataAdapter();
					conn.Open();

					// TableName is the primary key, so the bookkeeping table holds at most one
					// schema row per data table.
					OdbcCommand cmd =
						new OdbcCommand("CREATE TABLE IF NOT EXISTS CRDTableInfo " +
						                "(TableName VARCHAR(20) NOT NULL, TableSchema VARCHAR(255) NOT NULL, PRIMARY KEY (TableName))", conn);
					cmd.ExecuteNonQuery();
					// A failure while listing names only warns, and the connection still counts as
					// made.
					try
					{
						cmd.CommandText = "SELECT TableName FROM CRDTableInfo";
						OdbcDataReader rdr = cmd.ExecuteReader();
						while (rdr.Read())
							c_tables.Items.Add(rdr.GetString(0));
						rdr.Close();
					}
					catch (OdbcException ex)
					{
						MessageBox.Show(ex.Message, "Warning");
					}

					// Insert, Retrieve and the table box stay disabled until this point, so both
					// actions can rely on conn being open.
					c_btnRetr.Enabled = c_btnSend.Enabled = c_tables.Enabled = true;
					c_btnConn.Enabled = false;
				}
				// A malformed connection string fails in the constructor, with an ArgumentException.
				catch (Exception ex)
				{
					// A connection left open by a failed attempt is not kept for the next one.
					if (conn != null)
						conn.Close();
					MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			// Close the form
			else if (sender == c_btnClose)
				Close();
			// Send data
			else if (sender == c_btnSend)
			{
				// Each check returns before any SQL runs, so the target table is left untouched.
				if (DebuggerCore.dataTable.Rows.Count == 0)
				{
					MessageBox.Show("Data table is empty - nothing to insert!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				if (c_tables.Text.Length == 0)
				{
					MessageBox.Show("Please enter name of the destination table first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				if (!IsValidTableName(c_tables.Text))
				{
					MessageBox.Show("Table name may contain only letters, digits and underscores.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}

				// Only ODBC errors are reported by this catch; any other exception leaves the
				// handler.
				try
				{
					// Delete old table if any
					OdbcCommand cmd =
						new OdbcCommand("DROP TABLE IF EXISTS " + c_tables.Text, conn);
					cmd.ExecuteNonQuery();
					// Create new table
					StringBuilder create = new StringBuilder();
					StringBuilder insert = new StringBuilder();
					StringBuilder schema = new StringBuilder();
					create.Append("CREATE TABLE " + c_tables.Text + " (");
					insert.Append("INSERT INTO " + c_tables.Text);
					// For varDefs speed Float and pos FloatVector, this builds "CREATE TABLE T
					// (Frame INT(4) PRIMARY KEY, speed …, pos …)", then "INSERT INTO T (Frame,
					// speed, pos)" and the schema "speed Float;pos FloatVector;".
					create.Append("Frame INT(4) PRIMARY KEY");
					insert.Append(" (Frame");
					for (int i = 0; i < DebuggerCore.varDefs.Count; i++)
					{
						create.Append(", " + DebuggerCore.varDefs[i].name);
						create.Append(" " + sqlTypeMap[(int)DebuggerCore.varDefs[i].type]);
						insert.Append(", " + DebuggerCore.varDefs[i].name);
						schema.Append(DebuggerCore.varDefs[i].name + " "
							+ DebuggerCore.varDefs[i].type.ToString() + ";");
					}
					create.Append(')');
					insert.Append(')');
					cmd.CommandText = create.ToString();
					cmd.ExecuteNonQuery();
					// Insert to table
					for (int f = 0; f < DebuggerCore.dataTable.Rows.Count; f++)
					{
						// build complete query string
						StringBuilder queryValues = new StringBuilder();
						// One placeholder per data-table column, so with 3 columns this gives "
						// VALUES (?, ?, ?)". The columns must match Frame plus varDefs in both
						// count and order.
						queryValues.Append(" VALUES (?");
						for (int i = 1; i < DebuggerCore.dataTable.Columns.Count; i++)
							queryValues.Append(", ?");
						queryValues.Append(')');
						// execute query
						cmd.CommandText = insert.ToString() + queryValues.ToString();
						cmd.Parameters.Clear();
						// An unset cell is stored as NULL, and numbers are written culture-independent.
						for (int i = 0; i < DebuggerCore.dataTable.Columns.Count; i++)
						{
							// A float 1.5 is sent as "1.5" whatever the current culture; DBNull is
							// passed on unchanged.
							object cell = DebuggerCore.dataTable.Rows[f][i];
							cmd.Parameters.Add(new OdbcParameter("p" + i, cell is DBNull ? cell : Convert.ToString(cell, System.Globalization.CultureInfo.InvariantCulture)));
						}
						cmd.ExecuteNonQuery();
					}
					// Kill table schema info if any
					cmd.CommandText = "DELETE FROM CRDTableInfo WHERE TableName = ?";
					cmd.Parameters.Clear();
					cmd.Parameters.Add(new OdbcParameter("TableName", c_tables.Text));
					cmd.ExecuteNonQuery();
					// Insert schema into management table
					cmd.CommandText = "INSERT INTO CRDTableInfo (TableName, TableSchema) VALUES (?, ?)";
					cmd.Parameters.Clear();
					cmd.Parameters.Add(new OdbcParameter("TableName", c_tables.Text));
					cmd.Parameters.Add(new OdbcParameter("TableSchema", schema.ToString()));
					cmd.ExecuteNonQuery();

					// Keeps the drop-down free of duplicate names after repeated uploads.
					if (!c_tables.Items.Contains(c_tables.Text))
						c_tables.Items.Add(c_tables.Text);

					MessageBox.Show("All data sucessfully inserted!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				catch (OdbcException err)
				{
					MessageBox.Show(err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					Console.WriteLine("STACK TRACE:\r\n" + err.StackTrace);
				}
			}
			else if (sender == c_btnRetr)
			{
				OdbcDataReader rdr = null;
				string srctable = c_tables.Text;
				if (srctable.Length == 0)
				{
					MessageBox.Show("Please specify the source table first.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				if (!IsValidTableName(srctable))
				{
					MessageBox.Show("Table name may contain only letters, digits and underscores.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			
				// The debugger's table is cleared before the try, so it stays empty if retrieval
				// fails.
				DebuggerCore.DT_Clear();
				try
				{

					// read table schema from management table to guess what is what
					OdbcCommand cmdTable =
						new OdbcCommand("SELECT TableSchema FROM CRDTableInfo WHERE TableName = ?", conn);
					cmdTable.Parameters.Add(new OdbcParameter("TableName", srctable));
					rdr = cmdTable.ExecuteReader();
					if (rdr.Read())
					{
						// set table schema
						string schema = rdr.GetString(0);
						// "speed Float;pos FloatVector;" splits into speed, Float, pos,
						// FloatVector and a trailing empty entry. Stepping by two while i is below
						// Length - 1 visits i = 0 and i = 2 and drops that empty entry. An unknown
						// type name makes Enum.Parse throw, and the catch below reports it.
						string[] vardescr = schema.Split(' ', ';');
						for (int i = 0; i < vardescr.Length - 1; i += 2)
							DebuggerCore.DT_AddColumn(vardescr[i], (DataType)Enum.Parse(typeof(DataType), vardescr[i + 1]));
						// The first reader is closed before the command runs the next query.
						rdr.Close();
						// get all rows from the table
						cmdTable.CommandText = "SELECT * FROM `" + srctable + "`";
						cmdTable.Parameters.Clear();
						rdr = cmdTable.ExecuteReader();
						while (rdr.Read())
						{
							// create new datatable row
							DebuggerCore.DT_NewRow();
							// Column 0 is the Frame key written by Insert.
							DebuggerCore.DT_SetValue(0, rdr.GetInt32(0));
							// parse variables from database column to datatable columns
							for (int ic = 1; ic < rdr.FieldCount; ic++)
							{
								// a NULL cell stays unset
								if (rdr.IsDBNull(ic))
									continue;
								// Database column ic pairs with varDefs[ic - 1] because Frame
								// takes column 0. The lookup expects varDefs to follow the order
								// of the stored schema.
								VariableDef varDef = DebuggerCore.varDefs[ic - 1];
								switch (varDef.type)
								{
									// A type not listed here leaves the cell unset, like a NULL.
									case DataType.String:
										DebuggerCore.DT_SetValue(ic, rdr.GetString(ic));
										break;
									case DataType.Float:
										DebuggerCore.DT_SetValue(ic, rdr.GetFloat(ic));
										break;
									case DataType.FloatVector:
										// Vectors were stored as text by Insert, so they are
										// parsed back from the string.
										DebuggerCore.DT_SetValue(ic, FloatVector.FromString(rdr.GetString(ic)));
										break;
								}
							}
						}
						MessageBox.Show("Data successfully retrieved!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
						throw new Exception("Specified table does not exist");
				}
				catch (Exception err)
				{
					MessageBox.Show(err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				finally
				{
					// Closes whichever reader is still open when an error cuts the loop short.
					if (rdr != null)
						rdr.Close();
				}
			}
		}
		/// <summary>
		/// Connect creates adapter right after conn, so a non-null conn means adapter was set as
		/// well.
		/// </summary>
		private void OnClosed(object sender, System.EventArgs e)
		{
			// Close data connection
			if (conn != null)
			{
				conn.Close();
				adapter.Dispose();
				Console.WriteLine("Data connection closed...");
			}
		}
		#endregion
	}
}
