#region Using

using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using Modbus.Device;
using Modbus.Data;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using CommonUtilities.Misc;
using System.Diagnostics;
using System.Configuration;
using System.Globalization;
using Synolio.Dravilia.Modbus;

#endregion Using

/// <summary>
/// DRAVILIA Modbus Server. 
/// Singleton class to manage asynchronous responses with DRAVILIA system utilizing the Modbus protocol.
/// </summary>
public sealed class ModbusServer : IDisposable
{
	/// <summary>
	/// Singleton object instance.
	/// </summary>
	static ModbusServer _instance = null;

	#region Server

	/// <summary>
	/// Server thread.
	/// </summary>
	Thread _thread;

	/// <summary>
	/// Flag for running server.
	/// </summary>
	bool _running = false;

	/// <summary>
	/// TCP Listener.
	/// </summary>
	TcpListener _tcpListener;

	/// <summary>
	/// Modbus slave.
	/// </summary>
	ModbusSlave _modbusSlave;

	#endregion

	#region Map Definition

	/// <summary>
	/// Starting address of the device.
	/// </summary>
	ushort _firstAddress = 0;

	/// <summary>
	/// Last addres of the device.
	/// </summary>
	ushort _lastAddress = 0;

	/// <summary>
	/// External function controlled address for path number used.
	/// </summary>
	ushort _pathNumberAddress = 0;

	/// <summary>
	/// External function controlled address for end of heat and tube unload.
	/// </summary>
	ushort _heatStatusAddress = 0;

	/// <summary>
	/// External function controlled address for maximum time mes permits a tube to live.
	/// </summary>
	ushort _maxMesAddress = 0;

	/// <summary>
	/// External function controlled address for Internal Watch-Dog counter.
	/// </summary>
	ushort _internalCounterAddress = 0;

	/// <summary>
	/// External function controlled address for External Watch-Dog counter.
	/// </summary>
	ushort _externalCounterAddress = 0;

	/// <summary>
	/// External function controlled address for Permisive Instruction to let Zone rise temperature or descend.
	/// </summary>
	ushort _permisiveInstructionToRackAddress = 0;

	#endregion

	#region Modbus Function Constants

	public const byte UnitId = 1;

	/// <summary>
	/// Function code 1 - Read Coils
	/// </summary>
	public const byte ReadCoils = 1;

	/// <summary>
	/// Function code 2 - Read Inputs
	/// </summary>
	public const byte ReadInputs = 2;

	/// <summary>
	/// Function code 3 - Read Holding Registers
	/// </summary>
	public const byte ReadHoldingRegisters = 3;

	/// <summary>
	/// Function code 4 - Read Input Registers
	/// </summary>
	public const byte ReadInputRegisters = 4;

	/// <summary>
	/// Function code 5 - Write Single Coil
	/// </summary>
	public const byte WriteSingleCoil = 5;

	/// <summary>
	/// Function code 6 - Write Single Register
	/// </summary>
	public const byte WriteSingleRegister = 6;

	public const byte Diagnostics = 8;

	/// <summary>
	/// Subfunction code of Diagnostics - Return Query Data
	/// </summary>
	public const ushort DiagnosticsReturnQueryData = 0x00;

	/// <summary>
	/// Function code 15 - Write Multiple Coils
	/// </summary>
	public const byte WriteMultipleCoils = 15;

	/// <summary>
	/// Function code 16 - Write Mutilple Registers
	/// </summary>
	public const byte WriteMultipleRegisters = 16;

	/// <summary>
	/// Function code 23 - Read/Write Multiple Registers
	/// </summary>
	public const byte ReadWriteMultipleRegisters = 23;

	#endregion

	#region Time Control

	/// <summary>
	/// Timeout (in seconds) a single poll may take before asking for operation again.
	/// </summary>
	public const int RWTimeout = 15;

	#endregion

	#region Debug Control

	#region XPath Expressions

	public const string MapRootNode = "/DraviliaModbusMap";
	#endregion

	#endregion

	#region Initialization & Properties

	private ModbusServer() { }



	/// <summary>
	/// Singleton instance
	/// </summary>
	public static ModbusServer Instance
	{
		get
		{
			// This lazy creation has no lock, so the first access must happen from a single
			// thread.
			if (_instance == null)
				_instance = new ModbusServer();
			return _instance;
		}
	}

	/// <summary>
	/// Package Definitions for this instance of Modbus Server.
	/// </summary>
	public PackageDefinition[] PackageDefinition
	{
		get
		{
			if (_packDefinition == null)
			{
				// Only slot 0 is filled; slot 1 stays null.
				_packDefinition = new PackageDefinition[2];
				_packDefinition[0] = new PackageDefinition(GetXMLMap());
			}

			return _packDefinition;
		}
	}

	/// <summary>
	/// Flag to evaluate wether this instance is running or not.
	/// </summary>
	public bool IsRunning { get { return _running; } }

	#endregion

	#region Start and Stop

	/// <summary>
	/// Starts thread for the device and initializes device parameters.
	/// </summary>
	public void Start()
	{
		//Threaded start
		_thread = new Thread(Run);
		_thread.Name = "Win.ModbusServer";
		_thread.Start();
	}

	/// <summary>
	/// Stops and kills thread for the device. 
	/// Makes the device unable to respond external requests, and unable to process internal data.
	/// </summary>
	public void Stop()
	{
		//Set running flag to false and interrupt thread (if exists)
		_running = false;
		// Interrupt wakes Run from its infinite sleep so Join can return; the Join waits at most 2
		// s before the slave is torn down anyway. Run's own call skips both, as a thread cannot
		// join itself.
		if (_thread != Thread.CurrentThread)
		{
			_thread.Interrupt();
			_thread.Join(2000);
		}

		StopSlave();
	}

	/// <summary>
	/// Main thread of the process
	/// </summary>
	private void Run()
	{
		try
		{
			//Load map
			if (!LoadXMLMap(PackageDefinition[0].XmlDefinition))
			{
				CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog("VelleTix.Dravilia.Modbus", "XML Map could not be loaded", EventLogEntryType.Error);
				throw new Exception("Map could not be loaded.");
			}

			//Create new data store
			_data = Modbus.Data.DataStoreFactory.CreateDefaultDataStore();

			//Initialize registries
			lock (_data.SyncRoot)
			{
				// Index 0 is skipped because the data store keeps register numbers 1-based, so
				// slot 0 is never addressed by a client.
				for (int i = 1; i < _data.HoldingRegisters.Count; i++)
					_data.HoldingRegisters[i] = 0;
			}

			//Set running flag at true, so it cant be stopped without external commands
			_running = true;

			//Start Modbus Slave
			StartSlave();

			//Thread control to avoid
			Thread.Sleep(Timeout.Infinite);
		}
		catch (Exception ex)
		{
			CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog(string.Format("Stopping Modbus Slave at Run(). {0} - Exception: {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
			// A failure in Run, or the interrupt from Stop, also calls Stop, which then only tears
			// the slave down.
			Stop();
		}
	}

	/// <summary>
	/// Slave methods
	/// </summary>
	private void StartSlave()
	{
		if (_tcpListener != null)
			_tcpListener.Stop();

		// Retries every 500 ms until the listener starts. It exits only on success, or when
		// _running becomes false through Stop.
		while (_running)
		{
			try
			{
				// A missing or non-numeric setting leaves ModbusPort at its previous value, 502 at
				// first.
				int port;
				if (Int32.TryParse(ConfigurationManager.AppSettings.Get("ModbusPort"), out port))
					ModbusPort = port;

				//Start TCP listener at IPAddress.Any
				_tcpListener = new TcpListener(IPAddress.Any, ModbusPort);
				_tcpListener.Start();

				//Create slave of the new Tcp Listener opened
				_modbusSlave = ModbusTcpSlave.CreateTcp(UnitId, _tcpListener);

				//Assign the datastore watched by the slave
				_modbusSlave.DataStore = _data;

				//Hand on the instruction registers that a master writes
				_modbusSlave.RegistersWritten += ModbusSlave_RegistersWritten;

				//Start Listening new requests at slave
				_modbusSlave.Listen();
			}
			catch (Exception ex)
			{
				CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog(string.Format("Starting ModbusSlave Exception. {0} - Exception: {1}", ex.Message, ex.StackTrace), EventLogEntryType.Error);
				StopSlave();

				//Sleep for a short while between reset trials
				Thread.Sleep(500);
				continue;
			}
			break;

		}
	}

	/// <summary>
	/// Closes any TCP connection opened to the device, stops listening.
	/// </summary>
	private void StopSlave()
	{
		//Stops opened connection at slave
		if (_modbusSlave != null)
		{
			// Close all connections
			foreach (var client in ((ModbusTcpSlave)_modbusSlave).Masters)
			{
				try
				{
					// The socket and the TcpClient are both closed; exceptions are ignored so that
					// one bad client does not stop the disposal of the rest.
					client.Client.Close();
					client.Close();
				}
				catch
				{
					// Eat, this is just a clean up
				}
			}

			//Disposes the slave
			_modbusSlave.Dispose();
			_modbusSlave = null;
		}

		//Stop listening
		if (_tcpListener != null)
			_tcpListener.Stop();
		_tcpListener = null;
	}

	#endregion Start and Stop

	#region Counter Handling

	/// <summary>
	/// Sets the Internal Counter
	/// </summary>
	/// <param name="value">Value read</param>
	/// <returns>True if success</returns>
	public bool SetInternalCounter(ushort value)
	{
		try
		{
			// The stored address is the 0-based position of the field in the map, and the data
			// store is 1-based, so one is added. An address past the end of the store throws and
			// the method returns false instead.
			_data.HoldingRegisters[_internalCounterAddress + 1] = value;
			return true;
		}
		catch (Exception)
		{ }

		return false;
	}

	/// <summary>
	/// Sets the External Counter
	/// </summary>
	/// <param name="value">Value Read</param>
	/// <returns>True if succesful, False if not</returns>
	public bool SetExternalCounter(ushort value)
	{
		try
		{
			// Same 1-based shift as the internal counter; a failed write is reported only through
			// the false return.
			_data.HoldingRegisters[_externalCounterAddress + 1] = value;
			return true;
		}
		catch (Exception)
		{ }

		return false;
	}
	#endregion

	#region Registers

	/// <summary>
	/// Get the range of holding registers initially defined in the project.
	/// </summary>
	public ushort[] Registers
	{
		get
		{
			//Get  the registers widht
			int elements = _lastAddress - _firstAddress;

			//Initialize registers array
			ushort[] registers = new ushort[elements];

			//Validate not null 
			if (_data != null)
			{
				lock (_data.SyncRoot)
				{
					try
					{
						//Get a copy of the holding registers
						ushort[] hrs = new ushort[_data.HoldingRegisters.Count];
						_data.HoldingRegisters.CopyTo(hrs, 0);

						//Copy registers from Modbus Datastore to our Register Array
						Array.Copy(hrs, _firstAddress, registers, 0, elements);
					}
					catch (Exception ex)
					{
						try
						{
							CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog("Exception Reading Holding Registers at ModbusServer: " + ex.StackTrace, EventLogEntryType.Error);
						}
						catch { } //End Diagnostics Try
					}
				}
			}

			//Return initialized array.
			return registers;
		}
		set
		{
			if (_data != null)
			{
				lock (_data.SyncRoot)
				{
					try
					{
						// Value element x-1 goes to store slot _firstAddress+x-1, the slot that the
						// getter reads it from. Elements beyond the store's size throw, the rest of
						// the array is dropped, and the failure is logged.
						for (int x = 1; x <= value.Length; x++)
						{
							_data.HoldingRegisters[_firstAddress + x - 1] = value[x - 1];
						}
					}
					catch (Exception ex)
					{
						try
						{
							CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog("Exception Writing Holding Registrers at ModbusServer: " + ex.StackTrace, EventLogEntryType.Error);
						}
						catch { } //End Diagnostics Try
					}
				}
			}
		}
	}

	/// <summary>
	/// Writes Modbus Registers of current measurement instance.
	/// </summary>
	/// <param name="modbusRegistries">Modbus Registers read in the Message</param>
	internal void WriteModbusRegistries(ushort[] modbusRegistries, Dictionary<int, int> modbusLocation)
	{
		//Validate not null 
		if (_data != null)
		{
			lock (_data.SyncRoot)
			{
				try
				{
					//Read all modbus locations (it is just as large as the amount of registers we are saving here)
					foreach (int location in modbusLocation.Keys)
					{
						//Validate we can read this value from the modbus registry array
						if (modbusRegistries.Length > location)
							_data.HoldingRegisters[modbusLocation[location] + 1] = modbusRegistries[location];
					}
				}
				catch (Exception ex)
				{
					try
					{
						CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog("Exception Writing Holding Registrers at ModbusServer: " + ex.StackTrace, EventLogEntryType.Error);
					}
					catch { } //End Diagnostics Try
				}
			}
		}
	}

	/// <summary>
	/// Sends each instruction register that a master writes to DRAVILIA as its notification.
	/// </summary>
	private void ModbusSlave_RegistersWritten(object sender, RegistersWrittenEventArgs e)
	{
		for (int i = 0; i < e.Values.Length; i++)
		{
			int address = e.StartAddress + i;
			if (address == _pathNumberAddress)
				DraviliaClient.Instance.SendDraviliaNotification(SYNOLIO_DraviliaNotification.RequestPathChange, e.Values[i]);
			else if (address == _heatStatusAddress)
				DraviliaClient.Instance.SendDraviliaNotification(SYNOLIO_DraviliaNotification.HeatStatusChange, e.Values[i]);
			else if (address == _maxMesAddress)
				DraviliaClient.Instance.SendDraviliaNotification(SYNOLIO_DraviliaNotification.MaxMeasurementTime, e.Values[i]);
			else if (address == _permisiveInstructionToRackAddress)
				DraviliaClient.Instance.SendDraviliaNotification(SYNOLIO_DraviliaNotification.PermisiveInstructionToRack, e.Values[i]);
		}
	}
	#endregion Registers

	#region Map and IO Stuff

	bool LoadXMLMap(String xmlMap)
	{
		try
		{
			//Create and instantiate
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(xmlMap);
			XPathNavigator navigator = xml.CreateNavigator();

			//Select root node (using the context of the root document node)
			navigator = navigator.SelectSingleNode(MapRootNode);

			//Set expression
			string expr = "object[string-length(@startAddress)>0]"
							+ "[not(@startAddress >= preceding-sibling::object/@startAddress)"
							+ " and not(@startAddress >= following-sibling::object/@startAddress)]";

			//Get first address
			string firstAddr = navigator.SelectSingleNode(expr).GetAttribute("startAddress", string.Empty);
			// Map addresses carry a leading '4' to mark holding registers and only that one is
			// stripped before parsing, so for example "40012" becomes 12 and "44001" becomes 4001.
			_firstAddress = UInt16.Parse((firstAddr.StartsWith("4") ? firstAddr.Substring(1) : firstAddr), CultureInfo.InvariantCulture);

			//Set expression
			expr = "object[string-length(@startAddress)>0]"
							+ "[not(@startAddress <= preceding-sibling::object/@startAddress)"
							+ " and not(@startAddress <= following-sibling::object/@startAddress)]";

			//Get last address and move to last register if array
			XPathNavigator last = navigator.SelectSingleNode(expr);
			string lastAddr = last.GetAttribute("startAddress", string.Empty);
			_lastAddress = UInt16.Parse((lastAddr.StartsWith("4") ? lastAddr.Substring(1) : lastAddr), CultureInfo.InvariantCulture);
			// The last address is moved past the last object by the number of its child nodes. For
			// example, a start of 90 with 4 children gives 94, so the range from first to last is
			// half-open.
			_lastAddress += (ushort)last.SelectChildren(XPathNodeType.All).Count;

			//Get Locations in HoldingRegister for FCodes and other Speceial Data
			expr = "//object/field";
			// Each field's index is its position in document order across all objects, not the
			// field's own address attribute. Reordering fields in the map moves every special
			// address below.
			XPathNodeIterator nodes = navigator.Select(expr);
			ushort index = 0;
			while (nodes.MoveNext())
			{
				string modbusField = nodes.Current.Value.Trim().ToLower();

				if (modbusField == "synolio_heatstatus")
				{
					_heatStatusAddress = index;
				}
				else if (modbusField == "synolio_pathnumber")
				{
					_pathNumberAddress = index;
				}
				else if (modbusField == "synolio_maxmestime")
				{
					_maxMesAddress = index;
				}
				else if (modbusField == "synolio_internalwatchdog")
				{
					_internalCounterAddress = index;
				}
				else if (modbusField == "synolio_zolomessagewatchdog")
				{
					_externalCounterAddress = index;
				}
				else if (modbusField == "synolio_instructiontorack")
				{
					_permisiveInstructionToRackAddress = index;
				}

				index++;
			}

			return true;
		}
		catch (Exception ex)
		{
			CommonUtilities.Misc.Diagnostics.WriteEventToWindowsLog("Exception Loading XML Protocol Map: " + ex.StackTrace, EventLogEntryType.Error);
			return false;
		}
	}

	/// <summary>
	/// Method to get xml map definition from Map File specified in configuration.
	/// </summary>
	/// <returns>xml formatted string</returns>
	public string GetXMLMap()
	{
		return File.ReadAllText(MapFile);
	}

	#endregion Map and IO

	#region Private Fields

	private volatile DataStore _data = null;
	private PackageDefinition[] _packDefinition = null;
	public int ModbusPort = 502;
	public readonly string MapFile = AppDomain.CurrentDomain.BaseDirectory + "/DraviliaModbusMap.xml";

	#endregion

	#region IDisposable Implementation

	private bool disposed = false;

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		if (!this.disposed)
		{
			if (disposing)
			{
				// Release managed resources, ending the server thread first
				if (_thread != null)
					Stop();

				if (_modbusSlave != null)
				{
					_modbusSlave.Dispose();
					_modbusSlave = null;
				}
			}
		}
	}

	#endregion
}
