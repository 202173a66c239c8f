/*
 * Drives the capture host end to end over loopback TCP. Each test first activates it through the
 * form's own controls, and a Client then plays the debugged program. The test polls the shared
 * capture table or the log pane with Ui.Until, since the host handles packets apart from the
 * test's thread. A Recorder added as a plug-in notes the order of RESET, Start and Stop, with the
 * table's state at each.
 */
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CRDebug.Tests
{
	public class CaptureTests
	{
		// The program being debugged: packets of a 4-byte token, a length byte and the payload.
		class Client
		{
			public Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			public Client(int port)
			{
				// A reply that never comes makes Receive throw after 10 seconds instead of hanging
				// the test.
				socket.ReceiveTimeout = 10000;
				socket.Connect(IPAddress.Loopback, port);
			}

			public void Send(string token, params object[] values)
			{
				socket.Send(Packet(token, values));
			}

			public byte[] Packet(string token, params object[] values)
			{
				MemoryStream payload = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(payload, Encoding.ASCII);
				// BinaryWriter writes each int and float as 4 little-endian bytes and each string
				// as a length prefix plus its ASCII bytes, so "v" takes 2 bytes; a value that is
				// neither int nor float must be a string or the cast throws.
				foreach (object value in values)
				{
					if (value is int) bw.Write((int) value);
					else if (value is float) bw.Write((float) value);
					else bw.Write((string) value);
				}
				MemoryStream packet = new MemoryStream();
				// Exactly 4 token bytes are copied, so a token shorter than 4 characters throws
				// here.
				packet.Write(Encoding.ASCII.GetBytes(token), 0, 4);
				// The length byte keeps only the low 8 bits of the payload length, so a payload
				// must stay under 256 bytes to be framed correctly.
				packet.WriteByte((byte) payload.Length);
				payload.WriteTo(packet);
				return packet.ToArray();
			}

			// The reply's token, or "" when the host has closed the connection.
			public string Reply(int size)
			{
				byte[] data = new byte[size];
				int n = socket.Receive(data);
				// Fewer than 4 bytes read, 0 included, gives the empty string; otherwise only the
				// first 4 bytes are decoded and the rest of the reply is ignored.
				return Encoding.ASCII.GetString(data, 0, n < 4 ? 0 : 4);
			}

			public void Close()
			{
				socket.Close();
			}
		}

		// Records what DebuggerCore sends its plug-ins, with the state of the table at that moment.
		class Recorder: IModule
		{
			public string events = "";
			public Panel Create(DataTable table, VariableDefCollection varDefs) { return null; }
			public void Start() { events += "Start:" + DebuggerCore.dataTable.Columns.Count + " "; }
			public void Stop() { events += "Stop:" + DebuggerCore.dataTable.Rows.Count + " "; }
			public void ProcessMessage(PluginMessage msg, object param) { events += msg + " "; }
		}

		static int Activate(MainForm form, string rows)
		{
			// Port 0 lets the system pick a free port, which is read back and released so the form
			// can listen on it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			Ui.Get<TextBox>(form, "listenPort").Text = port.ToString();
			Ui.Get<TextBox>(form, "cbufSize").Text = rows;
			Ui.Get<CheckBox>(form, "c_btnAct").Checked = true;
			// Waiting for the log line keeps the client from connecting before the host listens.
			Ui.Until(delegate { return Ui.Log(form).Contains("Listening on port " + port); });
			return port;
		}

		[Fact]
		public void SessionFillsTheCaptureTable()
		{
			MainForm form = Ui.Start();
			try
			{
				Recorder plugin = new Recorder();
				DebuggerCore.instance.AddPlugin(plugin);
				int port = Activate(form, "1024");
				Assert.Equal("Deactivate", Ui.Get<CheckBox>(form, "c_btnAct").Text);

				Client client = new Client(port);
				client.Send("CONN");
				Assert.Equal("HELO", client.Reply(6));
				client.Send("DECL", (int) DataType.String, "s");
				client.Send("DECL", (int) DataType.Float, "f");
				client.Send("DECL", (int) DataType.FloatVector, "v");
				client.Send("BEGF");
				client.Send("SETV", (int) DataType.String, "s", "first");
				client.Send("SETV", (int) DataType.Float, "f", 1.5f);
				client.Send("SETV", (int) DataType.FloatVector, "v", 2, 0.25f, -3f);
				client.Send("ENDF");
				client.Send("BEGF");
				client.Send("SETV", (int) DataType.Float, "f", 2.5f);
				client.Send("ENDF");
				client.Send("QUIT");
				Assert.Equal("RPOK", client.Reply(5));
				client.Close();

				DataTable table = DebuggerCore.dataTable;
				Ui.Until(delegate { return plugin.events.Contains("Stop"); });
				// RESET comes first, Start saw only the Frame column so it ran before any DECL,
				// and Stop saw both frames' rows.
				Assert.Equal("RESET Start:1 Stop:2 ", plugin.events);
				Assert.Equal(new string[] {"Frame", "s", "f", "v"}, new string[] {table.Columns[0].ColumnName,
					table.Columns[1].ColumnName, table.Columns[2].ColumnName, table.Columns[3].ColumnName});
				Assert.Equal(1, table.Rows[1]["Frame"]);
				Assert.Equal("first", table.Rows[0]["s"]);
				Assert.Equal(2.5f, table.Rows[1]["f"]);
				Assert.Equal(new float[] {0.25f, -3f}, ((FloatVector) table.Rows[0]["v"]).v);

				// the next client is served after it, declares again and sends a packet in two segments
				client = new Client(port);
				client.Send("CONN");
				Assert.Equal("HELO", client.Reply(6));
				client.Send("DECL", (int) DataType.FloatVector, "v");
				client.Send("BEGF");
				// This packet is 19 bytes: token 4, length 1, type 4, "v" 2, count 4 and one float
				// 4, so cutting after 12 bytes splits the count after its first byte.
				byte[] packet = client.Packet("SETV", (int) DataType.FloatVector, "v", 1, 7f);
				client.socket.Send(packet, 12, SocketFlags.None);
				// The pause lets the host read the first segment on its own before the remainder
				// arrives.
				Thread.Sleep(200);
				client.socket.Send(packet, 12, packet.Length - 12, SocketFlags.None);
				client.Send("QUIT");
				Assert.Equal("RPOK", client.Reply(5));
				// Rows.Count can reach 3 before the split SETV is applied, so the wait also needs
				// v set; 3 rows show the first session's two were kept.
				Ui.Until(delegate { return table.Rows.Count == 3 && !(table.Rows[2]["v"] is System.DBNull); });
				// Declaring v again adds no fourth variable.
				Assert.Equal(3, DebuggerCore.varDefs.Count);
				Assert.Equal(new float[] {7f}, ((FloatVector) table.Rows[2]["v"]).v);
			}
			finally { Ui.Stop(form); }
		}

		[Fact]
		public void RowsRollAtTheBufferSizeWhileFramesCountOn()
		{
			MainForm form = Ui.Start();
			try
			{
				Client client = new Client(Activate(form, "3"));
				client.Send("CONN");
				client.Reply(6);
				for (int i = 0; i < 5; i++)
					client.Send("BEGF");
				client.Send("QUIT");
				client.Reply(5);
				DataTable table = DebuggerCore.dataTable;
				// With 3 rows kept, frames 0 to 4 leave frames 2, 3 and 4, so the frame number
				// counts on past the buffer size.
				Ui.Until(delegate { return table.Rows.Count == 3 && (int) table.Rows[2]["Frame"] == 4; });
				Assert.Equal(2, table.Rows[0]["Frame"]);
			}
			finally { Ui.Stop(form); }
		}

		[Fact]
		public void BadSessionsEndAndTheNextClientIsServed()
		{
			MainForm form = Ui.Start();
			try
			{
				int port = Activate(form, "1024");
				Client client = new Client(port);
				client.Send("HACK");
				// A first packet other than CONN makes the host close without a reply, so Reply
				// reads 0 bytes.
				Assert.Equal("", client.Reply(6));
				Ui.Until(delegate { return Ui.Log(form).Contains("* bogus CONN"); });

				// a vector count larger than its packet
				client = new Client(port);
				client.Send("CONN");
				client.Reply(6);
				client.Send("BEGF");
				// The count asks for 2 floats, 8 bytes, but only 4 remain; the host still answers
				// RPOK and logs a warning.
				client.Send("SETV", (int) DataType.FloatVector, "v", 2, 1f);
				Assert.Equal("RPOK", client.Reply(5));
				Ui.Until(delegate { return Ui.Log(form).Contains("WARNING: connection failure - invalid vector length 2"); });

				// a client that closes without QUIT
				client = new Client(port);
				client.Send("CONN");
				client.Reply(6);
				client.Close();

				// a client that resets the connection
				client = new Client(port);
				client.Send("CONN");
				client.Reply(6);
				// Linger on with a zero timeout makes Close reset the connection instead of
				// closing it gracefully.
				client.socket.LingerState = new LingerOption(true, 0);
				client.Close();

				client = new Client(port);
				client.Send("CONN");
				// A HELO here shows the host went on serving after the closed and reset sessions.
				Assert.Equal("HELO", client.Reply(6));
				Ui.Until(delegate { return Ui.Log(form).Contains("Connection reset by peer"); });
				client.Close();
			}
			finally { Ui.Stop(form); }
		}

		[Fact]
		public void ActivateRefusesABadPortAndDeactivateStopsListening()
		{
			MainForm form = Ui.Start();
			try
			{
				CheckBox button = Ui.Get<CheckBox>(form, "c_btnAct");
				Ui.Get<TextBox>(form, "listenPort").Text = "20x0";
				// The Box is created before the click because the error MessageBox is modal and
				// blocks until the timer answers it.
				Box box = new Box(DialogResult.OK);
				button.Checked = true;
				Assert.Equal("Error", box.Caption);
				Assert.Equal("Activate", button.Text);
				Assert.DoesNotContain("Listening", Ui.Log(form));
				button.Checked = false;

				int port = Activate(form, "1024");
				button.Checked = false;
				Assert.Equal("Activate", button.Text);
				// Once deactivated, nothing listens on the port, so connecting fails.
				Assert.Throws<SocketException>(delegate { new Client(port); });
			}
			finally { Ui.Stop(form); }
		}
	}
}
