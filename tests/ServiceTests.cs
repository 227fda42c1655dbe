/*
 * End-to-end tests that launch the built service as a daemon through mono-service, with Mono's
 * registry and event log redirected into a temporary folder for each test, then drive it over UDP
 * and read its log files. Start writes the settings and reads the daemon's pid from the lock file.
 * Send talks to it over UDP, and WaitForLog polls the log files. Dispose stops the process and
 * deletes the folder, and pid stays null unless Start got that far.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace HPBroadcastServer.Tests
{
	/// <summary>
	/// Runs the built service under mono-service, as the README starts it, with its settings and
	/// event log in a scratch folder. The test command runs these inside a network namespace that
	/// holds TestAddress on a veth pair.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		const string TestAddress = "10.77.0.1";
		const int Port = 47501;
		/// <summary>
		/// Registry value element for the broadcast port, concatenated with other values into
		/// values.xml.
		/// </summary>
		static readonly string PortValue = "<value name=\"Port\" type=\"int\">" + Port + "</value>";

		/// <summary>
		/// Created as each instance is constructed; xUnit builds a new instance per test, so tests
		/// share no settings or logs.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		readonly string exe = new Uri(typeof(HPBroadcastServerWinService).Assembly.CodeBase).LocalPath;
		string pid;

		void Start(string values)
		{
			// This folder under MONO_REGISTRY_PATH is the service's registry key in Mono's
			// file-backed registry, and values.xml in it holds that key's values.
			string key = Path.Combine(dir, "registry/LocalMachine/system/currentcontrolset/services/ixvevo broadcast server");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values>" + values + "</values>");
			string lockFile = Path.Combine(dir, "lock");
			var info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " \"" + exe + "\"") { UseShellExecute = false };
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "log");
			// This waits only for the launcher, not for the daemon it starts.
			Process.Start(info).WaitForExit();
			// The daemon writes its pid to the lock file after mono-service returns.
			WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "");
			pid = File.ReadAllText(lockFile).Trim();
		}

		static string UrlValue(string url)
		{
			return "<value name=\"ServerURL\" type=\"string\">" + url + "</value>";
		}

		string Log()
		{
			string folder = Path.Combine(dir, "log/Application");
			// Returns an empty string until the log folder exists, so polling before the first
			// entry does not throw.
			return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder, "*.log").Select(File.ReadAllText)) : "";
		}

		static void WaitFor(Func<bool> condition)
		{
			// Polls up to 100 times at 100 ms, about 10 seconds, and returns silently on timeout;
			// callers assert afterwards.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
		}

		void WaitForLog(string text)
		{
			WaitFor(() => Log().Contains(text));
			// Checks again so a timeout fails the test.
			Assert.Contains(text, Log());
		}

		// Sends a datagram from "from" at the configured port to "to", and returns the reply.
		static string Send(string from, string to, string datagram)
		{
			// Binding to the service's own port means the reply, sent back to the sender's
			// endpoint, arrives on this socket; "from" must be a local address.
			using (var client = new UdpClient(new IPEndPoint(IPAddress.Parse(from), Port)))
			{
				// With no reply within 3 seconds, Receive throws SocketException, which the tests
				// use to assert silence.
				client.Client.ReceiveTimeout = 3000;
				byte[] bytes = Encoding.ASCII.GetBytes(datagram);
				client.Send(bytes, bytes.Length, to, Port);
				var ep = new IPEndPoint(IPAddress.Any, 0);
				return Encoding.ASCII.GetString(client.Receive(ref ep));
			}
		}

		bool Running()
		{
			// The process counts as alive while its /proc directory exists.
			return Directory.Exists("/proc/" + pid);
		}

		void Stop()
		{
			Process.Start("kill", "-TERM " + pid).WaitForExit();
			WaitFor(() => !Running());
		}

		public void Dispose()
		{
			// Tries TERM first, then KILL if the process outlives WaitFor's roughly 10 seconds.
			if (pid != null && Running())
				Stop();
			if (pid != null && Running())
				Process.Start("kill", "-KILL " + pid).WaitForExit();
			Directory.Delete(dir, true);
		}

		[Fact]
		public void StartsAnswersClientsOnlyAndStops()
		{
			Start(UrlValue("http://127.0.0.1:8080/update") + PortValue);
			WaitForLog("Waiting to receive datagrams...");
			// A datagram other than a Client= request is expected to get no reply, so Receive
			// times out.
			Assert.Throws<SocketException>(() => Send(TestAddress, "127.0.0.1", "Hello"));
			Assert.Equal("ServerURL=http://" + TestAddress + ":8080/update", Send(TestAddress, "127.0.0.1", "Client=abc"));
			WaitForLog("Sending response: 'ServerURL=http://" + TestAddress + ":8080/update' to " + TestAddress + ":" + Port);

			Stop();
			Assert.False(Running());
			Assert.Contains("Stopping service...", Log());
			// After stopping, the port no longer answers.
			Assert.Throws<SocketException>(() => Send(TestAddress, "127.0.0.1", "Client=abc"));
		}

		[Theory]
		[InlineData("http://update.example/", TestAddress, "127.0.0.1", "ServerURL is \"http://update.example/\", will not use local service.")]
		[InlineData("http://127.0.0.1:8080/update", "127.0.0.1", TestAddress, "Could not find a correct adapter to communicate with 127.0.0.1")]
		public void AnswersEmptyUrlWhenItCannotServe(string url, string from, string to, string entry)
		{
			// Both cases expect "ServerURL=": a non-local URL, and a request from loopback that
			// the service finds no adapter for.
			Start(UrlValue(url) + PortValue);
			WaitForLog("Waiting to receive datagrams...");
			Assert.Equal("ServerURL=", Send(from, to, "Client=abc"));
			Assert.Contains(entry, Log());
		}

		[Fact]
		public void LogsMissingSettings()
		{
			// An empty values element leaves both the URL and the port unset.
			Start("");
			WaitForLog("Update server URL has not been set");
			WaitForLog("Broadcast port has not been set");
		}

		[Fact]
		public void InstallsAndUninstallsThroughInstallutil()
		{
			Assert.Contains("OnCommitted", Installutil(Path.GetFileName(exe)));
			Assert.Contains("OnAfterUninstall", Installutil("/u " + Path.GetFileName(exe)));
		}

		string Installutil(string arguments)
		{
			var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = Path.GetDirectoryName(exe)
			};
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Fails the test if installutil reports that it could not create an installer.
				Assert.DoesNotContain("Can not create installer", output);
				return output;
			}
		}
	}
}
