/*
 * Runs the service two ways and checks it over TCP: as a separate mono-service process answering
 * on port 50000 until killed, and in-process through a subclass that calls its protected handlers
 * directly. The in-process test shows that the configured channel on 50001 is used, that command
 * 128 leaves it serving, and that command 0xf unregisters the channel, disconnects and disposes
 * the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using Xunit;

// every test here opens the service's ports
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxmeZo.Mseries.MetadataSrv.Tests
{
	public class MetadataServiceTests
	{
		/// <summary>
		/// Reaches the service's protected members as the service host does.
		/// </summary>
		class Service : MetadataService
		{
			public void Start() { OnStart(new string[0]); }
			public void Command(int command) { OnCustomCommand(command); }
		}

		static MetadataServer Connect(int port)
		{
			// Builds only a proxy; the server is first contacted on the first call made through
			// it.
			return (MetadataServer)Activator.GetObject(typeof(MetadataServer), "tcp://localhost:" + port + "/IMetadataSrvAdmin");
		}

		static string Ask(int port)
		{
			return Connect(port).ToString();
		}

		static bool Answers(int port)
		{
			// Only proves the port accepts a TCP connection, not that remoting answers on it.
			try { using (new TcpClient("localhost", port)) return true; }
			catch (SocketException) { return false; }
		}

		[Fact]
		public void StartsUnderMonoServiceServesAndStopsOnSigterm()
		{
			// A fresh lock-file path in the temp folder for each run.
			ProcessStartInfo info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + " MetadataService.exe");
			info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			info.UseShellExecute = false;
			using (Process process = Process.Start(info))
			{
				try
				{
					// Polls up to 100 times, 100 ms apart, so startup gets about ten seconds.
					for (int i = 0; i < 100 && !Answers(50000); i++)
						Thread.Sleep(100);
					Assert.Equal(typeof(MetadataServer).FullName, Ask(50000));
					// the channel deserializes no delegate a client sends
					Assert.Throws<System.Security.SecurityException>(() => Connect(50000).Disposed += delegate { });

					// kill with no signal option sends SIGTERM.
					Process.Start("kill", process.Id.ToString()).WaitForExit();
					Assert.True(process.WaitForExit(10000));
					Assert.False(Answers(50000));
				}
				finally
				{
					// Keeps the child process from outliving a failed assertion.
					if (!process.HasExited)
						process.Kill();
				}
			}
		}

		[Fact]
		public void ServesOnConfiguredChannelAndPreshutdownStopsIt()
		{
			Service service = new Service();
			service.Start();
			try
			{
				// Reads the private field so the test holds the exact instance the service
				// published.
				MetadataServer server = (MetadataServer)typeof(MetadataService).GetField("metadataSrv", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
				bool disposed = false;
				server.Disposed += delegate { disposed = true; };

				// the config file's channel named MetadataService is used, and port 50000 is not opened
				Assert.Equal(typeof(MetadataServer).FullName, Ask(50001));
				Assert.False(Answers(50000));

				service.Command(128);
				Assert.Equal(typeof(MetadataServer).FullName, Ask(50001));

				service.Command(0xf);
				Assert.Null(ChannelServices.GetChannel("MetadataService"));
				Assert.Null(RemotingServices.GetObjectUri(server));
				Assert.True(disposed);
				Assert.False(Answers(50001));
			}
			finally
			{
				// Stops the service here too, so a failed assertion does not leave the channel
				// registered.
				service.Command(0xf);
			}
		}
	}
}
