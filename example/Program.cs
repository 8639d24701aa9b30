using System;
using System.IO;
using System.Threading;
using GameSharpInterp;

namespace Example
{
	/// <summary>
	/// Runs the program file named by the first argument: output to standard output, input from
	/// standard input, errors to standard error. Exits with 1 after an error.
	/// </summary>
	static class Program
	{
		static int Main (String[] args)
		{
			var terminated = new ManualResetEventSlim ();
			Boolean failed = false;
			var environ = new Environ {
				GetSource = () => File.ReadAllText (args[0]),
				OutputString = (str) => Console.Write (str),
				InputChar = () => (ushort)Console.Read (),
				InputNumber = () => {
					int number;
					int.TryParse (Console.ReadLine (), out number);
					return (ushort)number;
				},
				ErrorNortify = (lineNumber, message) => {
					failed = true;
					Console.Error.WriteLine ("{0}: {1}", lineNumber, message);
				},
				Terminated = () => terminated.Set ()
			};
			new Interp ().Run (environ);
			terminated.Wait ();
			return failed ? 1 : 0;
		}
	}
}
