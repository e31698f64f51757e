using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Selrinor;
using Xunit;

public class UndeleteTests : IClassFixture<S3StandIn>
{
	private S3StandIn _s3;
	private string _endpoint;

	public UndeleteTests(S3StandIn theS3) {
		_s3 = theS3;
		_endpoint = "http://127.0.0.1:" + theS3.Port;
	}

	private static string[] Lines(string theOutput) {
		return theOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).OrderBy(line => line, StringComparer.Ordinal).ToArray();
	}

	[Fact]
	public void ListPrintsDeletedObjectsInEveryFolder() {
		string output = S3StandIn.Run("list", "us-east-1", _endpoint + "/listing");
		Assert.Equal(new[] { "/listing/docs/report.txt", "/listing/docs/sub/old notes.txt", "/listing/gone.txt", "/listing/old.txt", "undeleted objects found: 4" }, Lines(output));
	}

	[Fact]
	public void UndeleteRemovesDeleteMarkersBelowTheFolder() {
		string output = S3StandIn.Run("undelete", "us-east-1", _endpoint + "/undeleting/docs");
		Assert.Equal(new[] { "delete markers removed: 2", "undeleted /undeleting/docs/report.txt", "undeleted /undeleting/docs/sub/old notes.txt" }, Lines(output));
		output = S3StandIn.Run("list", "us-east-1", _endpoint + "/undeleting");
		Assert.Equal(new[] { "/undeleting/gone.txt", "/undeleting/old.txt", "undeleted objects found: 2" }, Lines(output));
	}

	[Fact]
	public void VersionListerReportsNewestVersionAndLeavesOutDeletedOnRequest() {
		FError error = null;
		Dictionary<string, Item> items = new S3Service(_s3.Sap, "127.0.0.1", _s3.Port, false, true).GetItemsByName("/listing", false, null, ref error);
		Assert.NotNull(items);
		Assert.Equal(new[] { "docs", "keep.txt" }, items.Keys.OrderBy(name => name, StringComparer.Ordinal));
		Assert.Equal((ulong)"newest contents of keep.txt".Length, items["keep.txt"].FileSize);
	}

	private class StopOp : OpDelegate
	{
		public int Calls;
		public bool OpShouldContinue(ref FError error) {
			Calls++;
			return false;
		}
		public void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount) {
		}
	}

	[Fact]
	public void ExecuteAsksTheDelegateBeforeRetryingAnInternalError() {
		// The stand-in answers a malformed tagging body with HTTP 500 every time.
		FError error = null;
		StopOp op = new StopOp();
		S3Request request = S3Request.New("PUT", "127.0.0.1", _s3.Port, false, "/listing", "tagging", _s3.Sap, ref error);
		Task<bool> execute = Task.Run(() => request.Execute(new MemoryStream(Encoding.UTF8.GetBytes("<Tagging>")), 0, 9, new MemoryStream(), null, op, ref error));
		Assert.True(execute.Wait(TimeSpan.FromSeconds(30)), "Execute kept retrying");
		Assert.False(execute.Result);
		Assert.Equal(1, op.Calls);
		Assert.Equal(500, error.UserInfo.GetInt("HTTPStatusCode"));
	}

	[Fact]
	public void ListFollowsKeyMarkerPastFiveHundredKeys() {
		string output = S3StandIn.Run("list", "us-east-1", _endpoint + "/paging/many");
		Assert.Equal(new[] { "/paging/many/k000", "/paging/many/k250", "/paging/many/k504", "undeleted objects found: 3" }, Lines(output));
	}

	[Fact]
	public void S3ListerReturnsCurrentObjectsAndFolders() {
		FError error = null;
		Dictionary<string, Item> items = new S3Lister(_s3.Sap, "127.0.0.1", _s3.Port, false, "/listing/docs/", "/", true).GetItemsByName(null, ref error);
		Assert.NotNull(items);
		Assert.Equal(new[] { "current.txt", "sub" }, items.Keys.OrderBy(name => name, StringComparer.Ordinal));
		Assert.True(items["sub"].IsDirectory);
		Assert.False(items["current.txt"].IsDirectory);
		Assert.Equal((ulong)"contents of docs/current.txt".Length, items["current.txt"].FileSize);
		Assert.Equal("md5:" + Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("contents of docs/current.txt"))), items["current.txt"].Checksum);
	}

	[Fact]
	public void ErrorsGiveUsageMissingKeyAndNotFound() {
		string usage = "usage: s3undelete list|undelete region endpoint[/path/to/directory]";
		Assert.Equal(usage, S3StandIn.Run("restore", "us-east-1", _endpoint + "/listing").Trim());
		Assert.Equal(usage, S3StandIn.Run("list", _endpoint + "/listing").Trim());
		Assert.EndsWith(" not found", S3StandIn.Run("list", "us-east-1", _endpoint + "/no-such-bucket").Trim());
		string accessKey = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY");
		string secretKey = Environment.GetEnvironmentVariable("AWS_SECRET_KEY");
		try {
			Environment.SetEnvironmentVariable("AWS_SECRET_KEY", null);
			Assert.Equal("missing AWS_SECRET_KEY environment variable", S3StandIn.Run("list", "us-east-1", _endpoint + "/listing").Trim());
			Environment.SetEnvironmentVariable("AWS_ACCESS_KEY", null);
			Assert.Equal("missing AWS_ACCESS_KEY environment variable", S3StandIn.Run("list", "us-east-1", _endpoint + "/listing").Trim());
		} finally {
			Environment.SetEnvironmentVariable("AWS_ACCESS_KEY", accessKey);
			Environment.SetEnvironmentVariable("AWS_SECRET_KEY", secretKey);
		}
	}
}
