/*
 * Holds the host callbacks the interpreter uses for source, input, output, errors and termination.
 */
namespace GameSharpInterp
{
	public class Environ
	{
		public GetSourceInvoker GetSource;
		public OutputStringInvoker OutputString;
		public InputCharInvoker InputChar;
		public InputNumberInvoker InputNumber;
		public TerminatedInvoker Terminated;
		public ErrorNortifyInvoker ErrorNortify;
	}
}
