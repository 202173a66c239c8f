/*
 * Receives variable values from one TCP client at a time on a background thread and stores them in
 * a static DataTable, one row per frame, with a Frame column first. SocketHandler checks a CONN
 * greeting and answers HELO, then DebugSessionHandler reads packets of a four-byte token, one
 * length byte and that many payload bytes. Table changes are posted to the main form's thread with
 * BeginInvoke, and plugins are told of start, stop and reset. The constructor must run before
 * InitServer, since DT_Clear uses instance and the table.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO;
using System.Collections;
using System.Data;
using System.Windows.Forms;

namespace CRDebug
{
	public class DebuggerCore
	{
		public static DebuggerCore instance;
		
		/// <summary>
		/// Cap on rows kept in dataTable; InitServer replaces it with the capture buffer size.
		/// </summary>
		private static int maxRows = 1024;

		private ArrayList modules;
		
		private Thread commThread;
		private WorkerThreadHandler commHandler;
		
		/// <summary>
		/// Next frame number; InitServer sets it to 0, and dropping old rows does not lower it.
		/// </summary>
		private static int numFrames;
		public static DataTable dataTable;
		public static VariableDefCollection varDefs;
		

		public DebuggerCore()
		{
			instance = this;
			
			modules = new ArrayList();
			dataTable = new DataTable("Table");
			varDefs = new VariableDefCollection();
		}

		// the socket & comm stuff =============================================
		public void InitServer(int listenPort, int cbufSize)
		{
			// Clears rows, columns and varDefs and sends RESET to the plugins before the comm
			// thread starts.
			DT_Clear();
			
			commHandler = new WorkerThreadHandler();
			commThread = new Thread(new ThreadStart(commHandler.SocketHandler));
			commHandler.port = listenPort;
			commThread.Name = "CommThread";
			commThread.IsBackground = true;
			commThread.Start();
			
			numFrames = 0;
			maxRows = cbufSize;
		}
		
		public void StopServer()
		{
			// Stopping the listener makes a blocked AcceptSocket throw, which ends the comm thread
			// through its outer catch.
			if (commHandler != null)
				commHandler.Dispose();
			commHandler = null;
		}

		private class WorkerThreadHandler
		{
			public TcpListener listener;
			public Socket socket;
			
			public int port;

			public void SocketHandler()
			{
				byte[] buffer = new byte[8];
				
				try {  
					listener = new TcpListener(port);
					listener.Start();
				
					while (true)
					{
						Console.Out.WriteLine("Listening on port " +  port + "...");

						socket = listener.AcceptSocket();
						socket.Receive(buffer, 5, 0);
						string token = Encoding.ASCII.GetString(buffer, 0, 4);
						
						if (token == "CONN")
						{
							IPEndPoint ep = (IPEndPoint) socket.RemoteEndPoint;
							Encoding.ASCII.GetBytes("HELO", 0, 4, buffer, 0);
							buffer[4] = 1;
							buffer[5] = 2;
							socket.Send(buffer, 6, 0);
							Console.WriteLine("Incoming connection from " + ep.Address.ToString() + ":" +  ep.Port);
							
							DebugSessionHandler();
							
							Console.WriteLine("Session terminated.");
							
							Encoding.ASCII.GetBytes("RPOK", 0, 4, buffer, 0);
							buffer[4] = 0;
							// A session that ended in a reset has no socket to reply on.
							if (socket.Connected)
								socket.Send(buffer, 5, 0);
						}
						else
						{
							Console.WriteLine("* bogus CONN");
						}
						// After each session the socket is closed and the loop waits for the next
						// client.
						socket.Close();
					}
				}
				catch (Exception ex)
				{
					// An exception outside a session, such as a failed accept or handshake send,
					// ends the thread, and the server must be activated again.
					Console.WriteLine("CommThread: " + ex.Message);
				}
				
				Console.WriteLine("Comm thread terminating...");
			}

			private void DebugSessionHandler()
			{
				byte[] headerdata = new byte[6];
				byte[] packetdata = new byte[256];
				string token;
				
				AddVariableProc addVarProc = new AddVariableProc(DebuggerCore.DT_AddColumn);
				AddRowProc addRowProc = new AddRowProc(DebuggerCore.DT_NewRow);
				SetValueProc setValueProc = new SetValueProc(DebuggerCore.DT_SetValue);
				
				MethodInvoker sendStart = new MethodInvoker(instance.DoStart);
				// DoStart is posted before the first packet, so plugins start ahead of any column
				// or row the session adds.
				MainForm.instance.BeginInvoke(sendStart);
				
				try
				{
				while (true)
				{
					ReceiveAll(headerdata, 5);
					token = Encoding.ASCII.GetString(headerdata, 0, 4);
					
					// receive rest of packet if necessary
					if (headerdata[4] > 0)
						ReceiveAll(packetdata, headerdata[4]);
					// The reader spans only the current payload, so no bytes of an earlier packet are read.
					BinaryReader br = new BinaryReader(new MemoryStream(packetdata, 0, headerdata[4]), Encoding.ASCII);

					if (token == "DECL")
					{
						// A DECL payload is an Int32 type followed by a length-prefixed name, and
						// the column is added on the UI thread.
						DataType type = (DataType) br.ReadInt32();
						token = br.ReadString();
						MainForm.instance.BeginInvoke(addVarProc, new object[] {token, type});
					}
					else if (token == "BEGF")
					{
						// The new row is posted in order with later SETV calls, so their values
						// land in this frame's row.
						MainForm.instance.BeginInvoke(addRowProc);
					}
					else if (token == "ENDF")
					{
						
					}
					else if (token == "SETV")
					{
						// SETV carries the type, the name and then the value in that type's
						// layout; DT_SetValue writes into the newest row, so a BEGF must come
						// first, and an unknown type is ignored.
						DataType type = (DataType) br.ReadInt32();
						token = br.ReadString();
						switch (type)
						{
							case DataType.String:
								string sval = br.ReadString();
								MainForm.instance.BeginInvoke(setValueProc, new object[] {token, sval});
								break;
								
							case DataType.Float:
								float fval = br.ReadSingle();
								MainForm.instance.BeginInvoke(setValueProc, new object[] {token, fval});
								break;
							
							case DataType.FloatVector:
								// Example: a 20-byte payload with a two-character name leaves the
								// reader at 11 after type, name and count, so 9 bytes remain and
								// at most 2 floats are accepted.
								int nElements = br.ReadInt32();
								// Rejects a count larger than the floats left in the packet.
								if (nElements < 0 || nElements > (br.BaseStream.Length - br.BaseStream.Position) / sizeof(float))
									throw new InvalidDataException("invalid vector length " + nElements);
								FloatVector fvec = new FloatVector(nElements);
								for (int i = 0; i < nElements; i++)
									fvec.v[i] = br.ReadSingle();
								MainForm.instance.BeginInvoke(setValueProc, new object[] {token, fvec});
								break;
						}
					}
					else if (token == "QUIT")
					{
						break;
					}
				} // while
				}
				catch (Exception ex)
				{
					Console.WriteLine("WARNING: connection failure - " + ex.Message);
				}

						// Plugins are stopped whether the session ended by QUIT or by an
						// exception.
						MethodInvoker sendStop = new MethodInvoker(instance.DoStop);
						MainForm.instance.BeginInvoke(sendStop);
			}
			
			/// <summary>
			/// Reads size bytes, however many segments they arrive in. A client that closes its
			/// socket without QUIT ends the session as a socket error does.
			/// </summary>
			private void ReceiveAll(byte[] data, int size)
			{
				for (int got = 0; got < size; )
				{
					int n = socket.Receive(data, got, size - got, 0);
					if (n == 0)
						throw new SocketException((int) SocketError.ConnectionReset);
					got += n;
				}
			}

			public void Dispose()
			{
				if (listener != null)
					listener.Stop();
			}
		}
		
		// datatable stuff ====================================================
		public static void DT_Clear()
		{
			// Removing all columns means every variable has to be declared again; Frame is put
			// back as column 0.
			dataTable.Clear();
			dataTable.Columns.Clear();
			dataTable.Columns.Add(new System.Data.DataColumn("Frame", typeof(int)));

			varDefs.Clear();
			
			instance.SendPluginMessage(PluginMessage.RESET, null);
		}

		/// <summary>
		/// The name is added to varDefs even when the type matches no case and no column is
		/// created. A name declared again, as by the next session of the same activation, keeps
		/// its column.
		/// </summary>
		public static void DT_AddColumn(string name, DataType type)
		{
			if (dataTable.Columns.Contains(name))
				return;
			varDefs.Add(name, type);
			switch (type) {
			case DataType.String:
				dataTable.Columns.Add(new System.Data.DataColumn(name, typeof(string)));
				break;
			case DataType.Float:
				dataTable.Columns.Add(new System.Data.DataColumn(name, typeof(float)));
				break;
			case DataType.FloatVector:
				dataTable.Columns.Add(new System.Data.DataColumn(name, typeof(FloatVector)));
				break;
			}
		}
		
		public static void DT_NewRow()
		{
			// n is the count before the add, so Rows[n] is the new row; it gets numFrames and then
			// the counter advances.
			int n = dataTable.Rows.Count;
			dataTable.Rows.Add(dataTable.NewRow());
			dataTable.Rows[n]["Frame"] = numFrames++;
			
			// if buffer is too big, kill off first row
			if (dataTable.Rows.Count > maxRows)
				dataTable.Rows.RemoveAt(0);
		}
		public static void DT_SetValue(string columnName, object value)
		{
			dataTable.Rows[dataTable.Rows.Count-1][columnName] = value;
		}
		public static void DT_SetValue(int columnIndex, object value)
		{
			dataTable.Rows[dataTable.Rows.Count-1][columnIndex] = value;
		}
		
		// Plugin interface ===================================================
		
		public void AddPlugin(IModule mod)
		{
			modules.Add(mod);
		}

		public void DoStart()
		{
			foreach (IModule mod in modules)
				mod.Start();
		}

		public void DoStop()
		{
			foreach (IModule mod in modules)
				mod.Stop();
		}

		public void SendPluginMessage(PluginMessage msg, Object param)
		{
			foreach (IModule mod in modules)
				mod.ProcessMessage(msg, param);
		}
	}
}
