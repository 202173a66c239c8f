/*
 * Main window of the tool: on load it routes Console output to the console box, creates the
 * DebuggerCore and loads plugins from a plugins folder, each adding one panel as a tab. The
 * Activate toggle parses the port and buffer size and starts the server, turning it off stops it,
 * and Dispose also stops it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace CRDebug
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox cbufSize;
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TextBox consoleBox;
		private System.Windows.Forms.GroupBox optionsGroupBox;
		private System.Windows.Forms.TextBox listenPort;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.MainMenu c_mainMenu;
		private System.Windows.Forms.MenuItem c_FileMenu;
		private System.Windows.Forms.MenuItem c_FileMenu_Exit;
		private System.Windows.Forms.MenuItem c_DataMenu;
		private System.Windows.Forms.CheckBox c_btnAct;
		private System.Windows.Forms.MenuItem c_DataMenu_ODBC;

		private System.ComponentModel.Container components = null;
		
		
		private DebuggerCore debugger;
		
		/// <summary>
		/// Set in Main before Application.Run; the comm thread posts its calls onto this form
		/// through it.
		/// </summary>
		public static MainForm instance;
		
		public MainForm()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			Console.SetOut(new ConsoleWriter(consoleBox, null));

			// The core is created after Console is redirected and before InitPlugins, which needs
			// its dataTable, varDefs and AddPlugin.
			debugger = new DebuggerCore();

			InitPlugins();
			
			Console.WriteLine("CRDebug initialized!");
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				debugger.StopServer();
				if (components != null) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.tabControl = new System.Windows.Forms.TabControl();
			this.label1 = new System.Windows.Forms.Label();
			this.cbufSize = new System.Windows.Forms.TextBox();
			this.consoleBox = new System.Windows.Forms.TextBox();
			this.optionsGroupBox = new System.Windows.Forms.GroupBox();
			this.c_btnAct = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.listenPort = new System.Windows.Forms.TextBox();
			this.c_mainMenu = new System.Windows.Forms.MainMenu();
			this.c_FileMenu = new System.Windows.Forms.MenuItem();
			this.c_FileMenu_Exit = new System.Windows.Forms.MenuItem();
			this.c_DataMenu = new System.Windows.Forms.MenuItem();
			this.c_DataMenu_ODBC = new System.Windows.Forms.MenuItem();
			this.optionsGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// tabControl
			// 
			this.tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.tabControl.Name = "tabControl";
			this.tabControl.SelectedIndex = 0;
			this.tabControl.Size = new System.Drawing.Size(520, 232);
			this.tabControl.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label1.Location = new System.Drawing.Point(8, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(144, 20);
			this.label1.TabIndex = 1;
			this.label1.Text = "Capture buffer size (rows):";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// cbufSize
			// 
			this.cbufSize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbufSize.Location = new System.Drawing.Point(160, 40);
			this.cbufSize.Name = "cbufSize";
			this.cbufSize.Size = new System.Drawing.Size(56, 20);
			this.cbufSize.TabIndex = 2;
			this.cbufSize.Text = "1024";
			// 
			// consoleBox
			// 
			this.consoleBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.consoleBox.Location = new System.Drawing.Point(240, 240);
			this.consoleBox.Multiline = true;
			this.consoleBox.Name = "consoleBox";
			this.consoleBox.ReadOnly = true;
			this.consoleBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.consoleBox.Size = new System.Drawing.Size(272, 104);
			this.consoleBox.TabIndex = 4;
			this.consoleBox.TabStop = false;
			this.consoleBox.Text = "";
			// 
			// optionsGroupBox
			// 
			this.optionsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.optionsGroupBox.Controls.AddRange(new System.Windows.Forms.Control[] {
																						   this.c_btnAct,
																						   this.label2,
																						   this.listenPort,
																						   this.label1,
																						   this.cbufSize});
			this.optionsGroupBox.Location = new System.Drawing.Point(8, 240);
			this.optionsGroupBox.Name = "optionsGroupBox";
			this.optionsGroupBox.Size = new System.Drawing.Size(224, 104);
			this.optionsGroupBox.TabIndex = 5;
			this.optionsGroupBox.TabStop = false;
			this.optionsGroupBox.Text = "Options";
			// 
			// c_btnAct
			// 
			this.c_btnAct.Appearance = System.Windows.Forms.Appearance.Button;
			this.c_btnAct.BackColor = System.Drawing.Color.Salmon;
			this.c_btnAct.ForeColor = System.Drawing.Color.White;
			this.c_btnAct.Location = new System.Drawing.Point(56, 72);
			this.c_btnAct.Name = "c_btnAct";
			this.c_btnAct.Size = new System.Drawing.Size(112, 24);
			this.c_btnAct.TabIndex = 6;
			this.c_btnAct.Text = "Activate";
			this.c_btnAct.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.c_btnAct.CheckedChanged += new System.EventHandler(this.OnButtonClicked);
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label2.Location = new System.Drawing.Point(8, 16);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(144, 20);
			this.label2.TabIndex = 5;
			this.label2.Text = "TCP/IP port:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// listenPort
			// 
			this.listenPort.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.listenPort.Location = new System.Drawing.Point(160, 16);
			this.listenPort.Name = "listenPort";
			this.listenPort.Size = new System.Drawing.Size(56, 20);
			this.listenPort.TabIndex = 4;
			this.listenPort.Text = "2000";
			// 
			// c_mainMenu
			// 
			this.c_mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.c_FileMenu,
																					   this.c_DataMenu});
			// 
			// c_FileMenu
			// 
			this.c_FileMenu.Index = 0;
			this.c_FileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.c_FileMenu_Exit});
			this.c_FileMenu.Text = "&File";
			// 
			// c_FileMenu_Exit
			// 
			this.c_FileMenu_Exit.Index = 0;
			this.c_FileMenu_Exit.Text = "&Exit";
			this.c_FileMenu_Exit.Click += new System.EventHandler(this.OnMenuCommand);
			// 
			// c_DataMenu
			// 
			this.c_DataMenu.Index = 1;
			this.c_DataMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.c_DataMenu_ODBC});
			this.c_DataMenu.Text = "&Data";
			// 
			// c_DataMenu_ODBC
			// 
			this.c_DataMenu_ODBC.Index = 0;
			this.c_DataMenu_ODBC.Text = "&ODBC...";
			this.c_DataMenu_ODBC.Click += new System.EventHandler(this.OnMenuCommand);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(520, 349);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.optionsGroupBox,
																		  this.consoleBox,
																		  this.tabControl});
			this.Menu = this.c_mainMenu;
			this.Name = "MainForm";
			this.Text = "CRDebug v2.0";
			this.optionsGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		[STAThread]
		static void Main() 
		{
			instance = new MainForm();
			Application.Run(instance);
		}
		
		public void InitPlugins()
		{
			// The plugins folder is looked up relative to the current directory.
			string[] dllFiles = Directory.GetFiles("plugins", "*.dll");

			foreach (string dllFile in dllFiles)
			{
				// Skip DLL for IModule interface
				if (dllFile.EndsWith("IModule.dll"))
					continue;

				Console.WriteLine("Loading plugin: " + dllFile);

				try {

					System.Reflection.Assembly ass = System.Reflection.Assembly.LoadFrom(dllFile);
					
					// Check if any exported type supports IModule -
					// if it does, instantiate it
					
					Type[] types = ass.GetTypes();
					for (int i = 0; i < types.Length; i++)
					{
						// Finding the interface by name and comparing it with the host's IModule
						// type accepts only types built against that same interface.
						if (types[i].GetInterface("IModule") == typeof(IModule))
						{
							IModule mod = (IModule) Activator.CreateInstance(types[i]);
							Panel p = mod.Create(DebuggerCore.dataTable, DebuggerCore.varDefs);
							tabControl.Controls.Add(p);
							debugger.AddPlugin(mod);
							// Only the first matching type in a DLL becomes a plugin.
							break;
						}
					}

				} catch (Exception ex) {
					Console.WriteLine("Error loading plugin " + dllFile + ": " + ex.Message);
				}
			}
		}
		
		//handlers
		private void OnButtonClicked(object sender, EventArgs e)
		{
			if (sender == c_btnAct)
			{
				if (c_btnAct.Checked)
				{
					try {
						// Non-numeric text throws here, before InitServer, so the warning box
						// shows and no server starts.
						int portNo = Int32.Parse(listenPort.Text);
						int bufSize = Int32.Parse(cbufSize.Text);

						debugger.InitServer(portNo, bufSize);
						c_btnAct.BackColor = Color.DarkSeaGreen;
						c_btnAct.Text = "Deactivate";
					} 
					catch (Exception ex) 
					{
						MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
				else
				{
					debugger.StopServer();
					c_btnAct.BackColor = Color.Salmon;
					c_btnAct.Text = "Activate";
				}
			}
		}

		private void OnMenuCommand(object sender, System.EventArgs e)
		{
			if (sender == c_DataMenu_ODBC)
			{
				ODBCForm form = new ODBCForm();
				form.Show();
			}
			else if (sender == c_FileMenu_Exit)
			{
				if (MessageBox.Show("Are you sure you want to exit?", "Confirm", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
					Application.Exit();
			}
		}	
	}
}
