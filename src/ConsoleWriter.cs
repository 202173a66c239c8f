using System.IO;
using System.Windows.Forms;
using System.Text;

namespace CRDebug
{
	/// <summary>
	/// Writes Console output to a TextBox and, optionally, to a file that is appended and flushed
	/// on each write.
	/// </summary>
	public class ConsoleWriter: TextWriter
	{
		private TextBox control = null;
		private StreamWriter streamWriter = null;
			
		public ConsoleWriter(TextBox destControl, string destFile)
		{
			control = destControl;
			
			if (destFile != null)
			{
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
			// This calls the TextBox directly, without Invoke, even for lines from the comm
			// thread.
			try {
				// An ArgumentOutOfRangeException from AppendText is ignored and the line is lost
				// from the pane.
				control.AppendText(val + "\r\n");
			} catch (System.ArgumentOutOfRangeException) {}
		}
		
		public override void Write(string val)
		{
			if (streamWriter != null) {
				streamWriter.Write(val);
				streamWriter.Flush();
			}
			try {
				control.AppendText(val);
			} catch (System.ArgumentOutOfRangeException) {}
		}
		
		public override System.Text.Encoding Encoding
		{
			// Reports the system default encoding, even though the file is opened as ASCII.
			get { return System.Text.Encoding.Default; }
		}
	}
}
