/*
 * Checks the Modbus server's life cycle and its protocol behaviour in four ways. It runs the real
 * host under mono-service and stops it with SIGTERM, restarts it in-process through
 * RunningService, starts it in a second AppDomain that has no port setting, and sends raw requests
 * to check exception replies. Register numbers used below address the map directly, so it spans 0
 * to LastMapRegister.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class ServiceTests
{
    /// <summary>
    /// Map positions, which are also the protocol addresses.
    /// </summary>
    private const int InternalWatchdog = 62;
    private const int LastMapRegister = 103;

    [Fact]
    public void ServiceUnderItsHost_ServesTheMapCountsAndStopsCleanlyOnSigterm()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        // The port comes from the host's own configuration file, so the test talks to the same
        // port the process listens on.
        var port = int.Parse(ConfigurationManager.OpenExeConfiguration(Path.Combine(folder, "Synolio.Dravilia.Modbus.exe"))
            .AppSettings.Settings["ModbusPort"].Value);
        // The log is removed first so the "Service Started" check reflects this run only.
        File.Delete(Path.Combine(folder, "Synolio.Dravilia.Modbus.log"));
        // A host that did not stop leaves its lock file, and a new one would not start.
        File.Delete(Path.Combine(folder, "service-test.lock"));
        // --no-daemon keeps the host as this child process, so its id can receive the signal and
        // its exit code can be read.
        var start = new ProcessStartInfo("mono-service", "--no-daemon -l:service-test.lock Synolio.Dravilia.Modbus.exe")
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (var service = Process.Start(start))
        {
            // Both streams are drained asynchronously so a full pipe cannot block the host.
            var output = service.StandardOutput.ReadToEndAsync();
            var errors = service.StandardError.ReadToEndAsync();
            try
            {
                // A single read spans the whole map, 104 registers.
                Assert.Equal(LastMapRegister + 1, ModbusMaster.Read(port, 0, LastMapRegister + 1).Length);
                // The registers read 0 until the counter's first write.
                Wait.Until(() => ModbusMaster.Read(port, InternalWatchdog, 1)[0] != 0);
                var first = ModbusMaster.Read(port, InternalWatchdog, 1)[0];
                Thread.Sleep(2500);
                // The counter rises about once a second: 2 or 3 over 2.5 s.
                Assert.InRange(ModbusMaster.Read(port, InternalWatchdog, 1)[0] - first, 2, 3);
                Assert.Contains("Service Started", File.ReadAllText(Path.Combine(folder, "Synolio.Dravilia.Modbus.log")));
            }
            finally
            {
                // SIGTERM must make the host stop within 10 s.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(10000));
            }
            // A clean stop logs nothing fatal and exits with code 0.
            Assert.DoesNotContain("FATAL", output.Result + errors.Result);
            Assert.Equal(0, service.ExitCode);
        }
    }

    [Fact]
    public void StoppedService_ClosesTheServerAndStartsAgain()
    {
        using (new RunningService())
        {
        }
        // Disposing the service stops the server and closes its port, so a connection is refused.
        Assert.False(ModbusServer.Instance.IsRunning);
        Assert.Throws<System.Net.Sockets.SocketException>(() =>
            new System.Net.Sockets.TcpClient("127.0.0.1", int.Parse(System.Configuration.ConfigurationManager.AppSettings["ModbusPort"])));

        // A second start on the same singleton must serve reads and writes again.
        using (new RunningService())
        {
            Assert.True(ModbusServer.Instance.IsRunning);
            ModbusMaster.Write(20, 321);
            Assert.Equal(321, ModbusMaster.Read(20, 1)[0]);
        }
    }

    [Fact]
    public void MissingPortSetting_LeavesTheServerOnItsPreviousPort()
    {
        var config = Path.GetTempFileName();
        File.WriteAllText(config, "<configuration><appSettings /></configuration>");
        // The new domain has its own ModbusServer.Instance and reads a configuration with no
        // ModbusPort.
        var domain = AppDomain.CreateDomain("no-port", null, new AppDomainSetup
        {
            ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
            ConfigurationFile = config,
        });
        try
        {
            // The port is set and the server started inside that domain; Start keeps 15022 because
            // the setting is missing.
            domain.DoCallBack(StartOnPreviousPort);
            Assert.Equal(LastMapRegister + 1, ModbusMaster.Read(PreviousPort, 0, LastMapRegister + 1).Length);
        }
        finally
        {
            // The server is stopped in its own domain before unloading, so the port is released.
            domain.DoCallBack(() => ModbusServer.Instance.Stop());
            AppDomain.Unload(domain);
            File.Delete(config);
        }
    }

    private const int PreviousPort = 15022;

    private static void StartOnPreviousPort()
    {
        ModbusServer.Instance.ModbusPort = PreviousPort;
        ModbusServer.Instance.Start();
    }

    [Fact]
    public void RegistersAndWrites_UseTheStoreSlotOfEachProtocolAddress()
    {
        using (new RunningService())
        {
            // Message items 0 and 1 go to map positions 5 and 70.
            ModbusServer.Instance.WriteModbusRegistries(new ushort[] { 11, 22 }, new Dictionary<int, int> { { 0, 5 }, { 1, 70 } });
            // Registers gives the whole map, indexed by position.
            var registers = ModbusServer.Instance.Registers;
            Assert.Equal(LastMapRegister + 1, registers.Length);
            Assert.Equal(11, registers[5]);
            Assert.Equal(22, registers[70]);
            // Addresses 4 to 6 read 0, 11, 0: address 5 holds the item written to position 5.
            Assert.Equal(new ushort[] { 0, 11, 0 }, ModbusMaster.Read(4, 3));

            ModbusMaster.Write(30, 7, 8);
            Assert.Equal(7, ModbusServer.Instance.Registers[30]);
            Assert.Equal(8, ModbusServer.Instance.Registers[31]);
            // Function 6 writes 0x0102 = 258 at address 0x0020 = 32 and, as Modbus specifies,
            // echoes the request.
            Assert.Equal(new byte[] { 6, 0, 32, 1, 2 }, ModbusMaster.Request(6, 0, 32, 1, 2));
            Assert.Equal(258, ModbusServer.Instance.Registers[32]);
        }
    }

    [Fact]
    public void ModbusServer_AnswersUnknownFunctionsAndAddressesOutOfRangeWithExceptions()
    {
        using (new RunningService())
        {
            // Function 4 is not served: exception 1, illegal function.
            Assert.Equal(new byte[] { 0x84, 1 }, ModbusMaster.Request(4, 0, 0, 0, 1));
            // Reading 2 registers from 0xFFFF, or writing 2 there with function 16, is past the
            // map: exception 2.
            Assert.Equal(new byte[] { 0x83, 2 }, ModbusMaster.Request(3, 0xFF, 0xFF, 0, 2));
            Assert.Equal(new byte[] { 0x90, 2 }, ModbusMaster.Request(16, 0xFF, 0xFF, 0, 2, 4, 0, 1, 0, 2));
            // 126 registers is above the Modbus limit of 125 per read: exception 3, illegal data
            // value.
            Assert.Equal(new byte[] { 0x83, 3 }, ModbusMaster.Request(3, 0, 0, 0, 126));
        }
    }
}
