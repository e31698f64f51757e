/*
 * Runs S3Undeleter on the command-line arguments and, if it fails, prints a banner line and the
 * error description.
 */
using System;

namespace Selrinor
{
	class Program
	{
		static void Main(string[] args) {
			S3Undeleter undeleter = new S3Undeleter();
			FError error = null;
			if (!undeleter.UndeleteWithArgs(args, ref error)) {
				Console.WriteLine("s3undelete [www.backuptool.example/s3undelete]");
				Console.WriteLine(error.Description);
			}
		}
	}
}
