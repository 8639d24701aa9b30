/*
 * Holds where a subroutine call resumes, and its line number for errors.
 */
namespace GameSharpInterp
{
	class subroutineStackItem
	{
		public int restartIP;
		public int currentLineNumber;
	}
}
