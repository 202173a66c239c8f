/*
 * Copies text written through it into a TextBox and, when a file path is given, also appends it to
 * that file. Write and WriteLine flush the file copy at once, then pass the text to Append, which
 * posts itself onto the TextBox's thread with BeginInvoke when called from another thread.
 */
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace CRDebug
{
	public class ConsoleWriter: TextWriter
	{
		private TextBox control = null;
		private StreamWriter streamWriter = null;
			
		public ConsoleWriter(TextBox destControl, string destFile)
		{
			control = destControl;
			
			if (destFile != null)
			{
				// Append mode keeps an existing log, and the banner marks where this run starts.
				streamWriter = new StreamWriter(destFile, true, Encoding.ASCII);
				streamWriter.WriteLine("\r\n--- Logging started on " + System.DateTime.Now.ToString() + " ---");
			}
		}
		
		~ConsoleWriter()
		{
			if (streamWriter != null)
				streamWriter.Close();
		}
		
		public override void WriteLine(string val)
		{
			if (streamWriter != null) {
				streamWriter.WriteLine(val);
				streamWriter.Flush();
			}
			try {
				Append(val + "\r\n");
			} catch (System.ArgumentOutOfRangeException) {}
		}
		
		public override void Write(string val)
		{
			if (streamWriter != null) {
				streamWriter.Write(val);
				streamWriter.Flush();
			}
			try {
				Append(val);
			} catch (System.ArgumentOutOfRangeException) {}
		}
		
		private delegate void AppendProc(string val);

		private void Append(string val)
		{
			// A line written on another thread (the comm thread) reaches the TextBox on its own thread.
			if (control.InvokeRequired)
				control.BeginInvoke(new AppendProc(Append), new object[] {val});
			else
				control.AppendText(val);
		}
		
		public override System.Text.Encoding Encoding
		{
			get { return System.Text.Encoding.Default; }
		}
	}
}
