using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Selrinor;
using Xunit;

// Starts stubs/s3-server.sh on a free loopback port and seeds versioned buckets with delete markers.
public class S3StandIn : IDisposable
{
	public readonly int Port;
	public readonly SignatureV4AuthorizationProvider Sap = new SignatureV4AuthorizationProvider("test-access-key", "test-secret-key", "us-east-1");
	private const string Versioning = "<VersioningConfiguration xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><Status>Enabled</Status></VersioningConfiguration>";
	private Process _server;

	public S3StandIn() {
		// Port 0 lets the OS choose a free port. The listener is stopped so the script can bind
		// that port.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		string dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "stubs", "s3-server.sh"))) {
			dir = Path.GetDirectoryName(dir);
		}
		ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(dir, "stubs", "s3-server.sh") + " " + Port);
		// Both streams are read asynchronously so full pipe buffers never block the server.
		info.RedirectStandardOutput = true;
		info.RedirectStandardError = true;
		_server = Process.Start(info);
		_server.BeginOutputReadLine();
		_server.BeginErrorReadLine();
		// Tries a TCP connection every 200 ms until one succeeds. The assert fails if the server
		// exits or ten minutes pass.
		for (DateTime start = DateTime.UtcNow; ; Thread.Sleep(200)) {
			Assert.False(_server.HasExited || DateTime.UtcNow - start > TimeSpan.FromMinutes(10), "S3 stand-in did not start");
			try {
				using (new TcpClient("127.0.0.1", Port)) {
					break;
				}
			} catch (SocketException) {
			}
		}
		// These are for the program run by Run, not for Sap.
		Environment.SetEnvironmentVariable("AWS_ACCESS_KEY", "test-access-key");
		Environment.SetEnvironmentVariable("AWS_SECRET_KEY", "test-secret-key");

		string[] buckets = { "listing", "undeleting" };
		foreach (string bucket in buckets) {
			Send("PUT", "/" + bucket, null, null);
			// old.txt is written before versioning is enabled, unlike the keys that follow.
			Send("PUT", "/" + bucket + "/old.txt", null, "stored before versioning");
			Send("PUT", "/" + bucket, "versioning", Versioning);
			foreach (string key in new[] { "keep.txt", "gone.txt", "docs/current.txt", "docs/report.txt", "docs/sub/old notes.txt", "docs/sub/keep.txt" }) {
				Send("PUT", "/" + bucket + "/" + key, null, "contents of " + key);
			}
		}
		Send("PUT", "/paging", null, null);
		Send("PUT", "/paging", "versioning", Versioning);
		for (int i = 0; i < 505; i++) {
			Send("PUT", "/paging/many/k" + i.ToString("000"), null, "x");
		}
		// Versions are ordered by LastModified, which has a resolution of one second.
		Thread.Sleep(1100);
		// Deletes happen after the pause so their delete markers are newer than the seeded
		// versions.
		foreach (string bucket in buckets) {
			foreach (string key in new[] { "old.txt", "gone.txt", "docs/report.txt", "docs/sub/old notes.txt" }) {
				Send("DELETE", "/" + bucket + "/" + key, null, null);
			}
		}
		// Only the listing bucket gets a newer keep.txt version after the delete markers.
		Send("PUT", "/listing/keep.txt", null, "newest contents of keep.txt");
		foreach (string key in new[] { "k000", "k250", "k504" }) {
			Send("DELETE", "/paging/many/" + key, null, null);
		}
	}

	public void Send(string theMethod, string thePath, string theQueryString, string theBody) {
		FError error = null;
		S3Request request = S3Request.New(theMethod, "127.0.0.1", Port, false, thePath, theQueryString, Sap, ref error);
		MemoryStream body = theBody == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(theBody));
		Assert.True(request.Execute(body, 0, body == null ? 0 : body.Length, new MemoryStream(), null, null, ref error), error?.ToString());
	}

	// Runs the program's arguments as Program.Main does; returns what it prints, and the error's description on failure.
	public static string Run(params string[] theArgs) {
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try {
			FError error = null;
			if (!new S3Undeleter().UndeleteWithArgs(theArgs, ref error)) {
				output.WriteLine(error.Description);
			}
		} finally {
			Console.SetOut(console);
		}
		return output.ToString();
	}

	public void Dispose() {
		// Kills the whole process tree, so anything the bash script started stops as well.
		_server.Kill(true);
	}
}
