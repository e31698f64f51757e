/*
 * Holds a throttle type and a KBPS rate fixed at construction, plus a settable ThreadCount that
 * starts at 1 and that HTTPConnection divides the rate by.
 */
using System;
namespace Selrinor
{
	public class HTTPThrottle
	{
		HTTPThrottleType type;
		int kbps;
		int threadCount = 1;
		public HTTPThrottle(HTTPThrottleType theType, int theKBPS) {
			this.type = theType;
			this.kbps = theKBPS;
		}
		
		public HTTPThrottleType Type {
			get { return type; }
		}
		
		public int KBPS {
			get { return kbps; }
		}
		
		public int ThreadCount {
			get { return threadCount; }
			set { threadCount = value; }
		}
	}
}
