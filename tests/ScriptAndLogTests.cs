/*
 * Checks ScriptManager's key=value parsing from a file, and that ConsoleWriter called from another
 * thread appends to its pane on the pane's thread and to its file.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CRDebug.Tests
{
	public class ScriptAndLogTests
	{
		[Fact]
		public void ScriptManagerReadsKeyValueLines()
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "// settings\nhost=localhost // the server\nno equals sign\nport=2000\n");
			ScriptManager script = new ScriptManager(file);
			// The // comment is cut off, but the space before it stays in the value.
			Assert.Equal("localhost ", script.Get("host"));
			Assert.Equal("2000", script.Get("port"));
			// A line with no equals sign gives no key, so it reads as empty like a missing one.
			Assert.Equal("", script.Get("no equals sign"));
			Assert.Equal("", script.Get("missing"));

			File.AppendAllText(file, "port=2001\n");
			Assert.Throws<System.ArgumentException>(delegate { new ScriptManager(file); });
		}

		[Fact]
		public void ConsoleWriterWritesPaneAndFileOnThePanesThread()
		{
			string file = Path.GetTempFileName();
			Form form = new Form();
			TextBox box = new TextBox();
			box.Multiline = true;
			form.Controls.Add(box);
			form.Show();
			Thread appender = null;
			box.TextChanged += delegate { appender = Thread.CurrentThread; };
			ConsoleWriter writer = new ConsoleWriter(box, file);

			Thread comm = new Thread(delegate () { writer.WriteLine("from the comm thread"); });
			comm.Start();
			comm.Join();
			Ui.Until(delegate { return box.Text.Length > 0; });
			form.Close();
			Assert.Equal("from the comm thread\r\n", box.Text);
			// TextChanged fired on the test's thread, so the write was marshalled to the pane's
			// thread.
			Assert.Same(Thread.CurrentThread, appender);
			Assert.EndsWith("from the comm thread" + System.Environment.NewLine, File.ReadAllText(file));
		}
	}
}
