using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share static state (MainForm.instance, DebuggerCore.dataTable), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CRDebug.Tests
{
	/// <summary>
	/// Starts the program as Main does, in a fresh working folder, and drives its forms.
	/// </summary>
	static class Ui
	{
		public static MainForm Start(params string[] pluginFiles)
		{
			string dir = Path.Combine(Path.GetTempPath(), "crdebug-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "plugins"));
			foreach (string file in pluginFiles)
				File.Copy(file, Path.Combine(dir, "plugins", Path.GetFileName(file)));
			Environment.CurrentDirectory = dir;
			MainForm.instance = new MainForm();
			MainForm.instance.Show();
			Application.DoEvents();
			return MainForm.instance;
		}

		// The plug-in as the build puts it beside CRDebug.exe (tests/bin/Debug/ -> bin/plugins/).
		public static string TableViewDll
		{
			get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../bin/plugins/TableView.dll")); }
		}

		public static void Stop(Form form)
		{
			// Lines from a comm thread that outlives the form go nowhere.
			Console.SetOut(TextWriter.Null);
			form.Close();
			// and the comm thread that Close stops has ended before the next test routes them to its pane
			Thread comm = Get<Thread>(DebuggerCore.instance, "commThread");
			if (comm != null)
				comm.Join(2000);
		}

		public static string Log(MainForm form)
		{
			return Get<TextBox>(form, "consoleBox").Text;
		}

		public static T Get<T>(object obj, string field)
		{
			return (T) obj.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
		}

		// Calls the form's own click handler for one of its controls.
		public static void Click(Form form, string handler, string control)
		{
			form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] {Get<object>(form, control), EventArgs.Empty});
		}

		public static void Until(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(10);
			while (!done())
			{
				if (DateTime.Now > end)
					throw new TimeoutException();
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}
	}

	/// <summary>
	/// Answers the next modal MessageBox from a timer started before the click, and keeps its caption
	/// and text.
	/// </summary>
	class Box
	{
		public string Caption, Text;
		System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		DialogResult answer;

		public Box(DialogResult answer)
		{
			this.answer = answer;
			timer.Interval = 50;
			timer.Tick += new EventHandler(OnTick);
			timer.Start();
		}

		void OnTick(object sender, EventArgs e)
		{
			foreach (Form form in Application.OpenForms)
			{
				if (form.GetType().Name != "MessageBoxForm")
					continue;
				timer.Stop();
				Caption = form.Text;
				Text = Ui.Get<string>(form, "msgbox_text");
				form.DialogResult = answer;
				return;
			}
		}
	}
}
