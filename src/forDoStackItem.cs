/*
 * Records one open loop: its restart point, plus a counted loop's variable slot and limit.
 */
using System;

namespace GameSharpInterp
{
	class forDoStackItem
	{
		public Boolean isDo;
		public int restartIP;
		public Boolean isByte;
		public int offset;
		public int endValue;
		public int currentLineNumber;
	}
}
