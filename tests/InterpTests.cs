/*
 * Runs small programs through Interp and checks what they print and report. The run helper fills
 * an Environ with delegates that collect output and errors in string builders, read input from a
 * string, and signal when the run ends. Each test sends one source through run and compares the
 * collected text.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using GameSharpInterp;
using Xunit;

namespace GameSharpInterp.Tests
{
	/// <summary>
	/// Runs small programs as a caller does. All in one class, since Interp's Random is static.
	/// </summary>
	public class InterpTests
	{
		/// <summary>
		/// Returns everything written to OutputString and ErrorNortify during one run of source,
		/// with input served from the input string.
		/// </summary>
		static (String output, String errors) run (String source, String input = "")
		{
			var output = new StringBuilder ();
			var errors = new StringBuilder ();
			var reader = new StringReader (input);
			var terminated = new ManualResetEventSlim ();
			// InputNumber parses a whole line with ushort.Parse, so numeric input must be one
			// number per line. Errors are joined with no separator, so exactly one report yields
			// one "line:message".
			var environ = new Environ {
				GetSource = () => source,
				OutputString = (str) => output.Append (str),
				InputChar = () => (ushort)reader.Read (),
				InputNumber = () => ushort.Parse (reader.ReadLine ()),
				ErrorNortify = (lineNumber, message) => errors.Append (lineNumber + ":" + message),
				Terminated = () => terminated.Set ()
			};
			new Interp ().Run (environ);
			// Results are read only after Terminated is signalled, waiting at most 5000 ms; a run
			// that never signals fails the test instead of hanging.
			Assert.True (terminated.Wait (5000), "Terminated was not called");
			return (output.ToString (), errors.ToString ());
		}

		[Fact]
		public void RunsLinesInOrderSkipsCommentsAndEndsAtMinusOne ()
		{
			var result = run ("10 \"A\" \"B\"\n15\"X\"\n20\t\"C\" #=-1 \"Y\"\n30 \"Z\"");
			Assert.Equal ("ABC", result.output);
			Assert.Equal ("", result.errors);
		}

		/// <summary>
		/// Operators take no precedence: 1+2*3 gives (1+2)*3 = 9, and 1&lt;2&gt;=1 is (1&lt;2)=1,
		/// then 1&gt;=1 = 1. Values wrap at 16 bits: -1 prints 65535, and 65537 stores 1.
		/// </summary>
		[Theory]
		[InlineData ("ABC=7 ?=A", "7")]
		[InlineData ("?=$1F", "31")]
		[InlineData ("?=\"A\"", "65")]
		[InlineData ("?=-1", "65535")]
		[InlineData ("A=65537 ?=A", "1")]
		[InlineData ("?=#0+#5", "1")]
		[InlineData ("?=7/2 \",\" ?=%0", "3,1")]
		[InlineData ("?=(1+2)*(5-1)", "12")]
		[InlineData ("?=1+2*3", "9")]
		[InlineData ("?=1<2>=1", "1")]
		[InlineData ("?=2<>2 ?=2<=2 ?=3>2 ?=3=3", "0111")]
		public void EvaluatesExpressionsLeftToRight (String statements, String expected)
		{
			Assert.Equal (expected, run ("10 " + statements).output);
		}

		[Fact]
		public void ArraysAddressWordsAndBytesInMemory ()
		{
			// A(3)=$1234 prints 4660; byte A:6) is its low byte $34 = 52; setting byte A:7) to 1
			// gives $0134 = 308.
			var result = run ("10 A=100 A(3)=$1234 ?=A(3) \",\" ?=A:6) \",\" A:7)=1 ?=A(3) \",\" B=$4142 ?=Z:2)");
			Assert.Equal ("4660,52,308,66", result.output);
		}

		[Fact]
		public void OutputsTextNumbersAndCharacters ()
		{
			// ?(4)=5 pads to "   5", and ?(0-3)=7 pads on the right to "7  ". ??= prints four hex
			// digits, ?$= two, and .=2 prints two spaces.
			var result = run ("10 \"HI\" / ?=12 ?(4)=5 ?(0-3)=7 \"|\" ??=255 ?$=$1234 $=65 .=2 \"E\"");
			Assert.Equal ("HI\r\n12   57  |00FF34A  E", result.output);
		}

		[Fact]
		public void ReadsCharactersAndNumbers ()
		{
			// A=$ reads 'X' as 88, and B=? reads the rest of the line, "12".
			Assert.Equal ("88,12", run ("10 A=$ B=? ?=A \",\" ?=B", "X12\n").output);
		}

		[Fact]
		public void JumpsAndCallsReachTheirLines ()
		{
			var result = run ("10 \"A\" #=30\n20 \"X\"\n30 \"B\" #=45\n40 \"Y\"\n50 \"C\" !=100 \"E\" #=-1\n100 \"D\" ]");
			Assert.Equal ("ABCDE", result.output);
			Assert.Equal ("", result.errors);
		}

		[Fact]
		public void LoopsRepeatAndConditionSkipsRestOfLine ()
		{
			var result = run ("10 I=1,3 ?=I @=I+1\n20 ?=I \",\" J=0 @ J=J+1\n30 ;=J=2 \"T\"\n40 \".\" @=J=3");
			Assert.Equal ("1234,.T..", result.output);
			Assert.Equal ("", result.errors);
		}

		[Fact]
		public void RandomIsInRangeAndRepeatsForOneSeed ()
		{
			// Seeding with '=5 on both lines must repeat the sequence. '100 stays in 0..99, and '1
			// is always 0.
			var lines = run ("10 '=5 ?='100 \",\" ?='100 \",\" ?='1 /\n20 '=5 ?='100 \",\" ?='100 \",\" ?='1").output.Split ("\r\n");
			Assert.Equal (lines[0], lines[1]);
			var values = Array.ConvertAll (lines[0].Split (','), int.Parse);
			Assert.All (values, (value) => Assert.InRange (value, 0, 99));
			Assert.Equal (0, values[2]);
		}

		[Theory]
		[InlineData ("20 ~", 20, "解釈できない文字です。[~]")]
		[InlineData ("20 A 1", 20, "[=]が必要ですが、[1]でした。")]
		[InlineData ("20 ?=(1 2", 20, "[)]が必要ですが、[2]でした。")]
		[InlineData ("20 \"AB", 20, "文字列が閉じていません。")]
		[InlineData ("20 ?=\"AB\"", 20, "文字定数が正しく\"で閉じていません。")]
		[InlineData ("20 ?=1/0", 20, "0で除算しました。")]
		[InlineData ("20 A=$7FFF ?=A(0)", 20, "配列の添え字[32767]は範囲外です。")]
		[InlineData ("20 A=$7FFF A:1)=0", 20, "配列の添え字[32768]は範囲外です。")]
		[InlineData ("20 ?='(1-5)", 20, "乱数の範囲[-4]は負です。")]
		[InlineData ("20 .=1-5", 20, "空白の数[-4]は負です。")]
		[InlineData ("20 ]", 20, "リターン先がスタックにありません。")]
		[InlineData ("20 @=1", 20, "@戻り先がスタックにありません。")]
		[InlineData (" 20 A=1", -1, "半角数字以外で始まっている行があります。")]
		public void ReportsErrorsWithLineAndStops (String line, int lineNumber, String message)
		{
			var result = run ("10 \"A\"\n" + line + "\n30 \"Y\"");
			Assert.Equal ("A", result.output);
			Assert.Equal (lineNumber + ":" + message, result.errors);
		}
	}
}
