/*
 * Runs a line-numbered program on a background thread: Run fetches the source through Environ,
 * resets the stacks and a 32 KB byte space, and interpMain walks each line statement by statement.
 * Statements are dispatched on their first character. Expressions are parsed by 式, which folds
 * binary operators strictly left to right over terms read by 項. Every parsing helper calls
 * ErrorNortify and returns true on error, and each caller then returns at once, so any error ends
 * the run. Control flow works by rewriting ip: jumps rescan the source with searchLine, and the
 * subroutine and loop stacks save restart positions.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GameSharpInterp
{
	struct UnaryOperation
	{
		public Char Name;
		public UnaryOperationInvoker Action;
	}

	struct BinaryOperation
	{
		public String Name;
		public BinaryOperationInvoker Action;
	}

	/// <summary>
	/// Unary actions receive lastMod so the '%' operator can read the remainder left by the last
	/// division.
	/// </summary>
	delegate int UnaryOperationInvoker (int x, int lastMod);
	/// <summary>
	/// Binary actions get the interpreter so '/' can store its remainder in lastMod.
	/// </summary>
	delegate int BinaryOperationInvoker (int x, int y, Interp interp);

	public delegate ushort InputCharInvoker ();
	public delegate ushort InputNumberInvoker ();
	public delegate void OutputStringInvoker (String str);
	public delegate void TerminatedInvoker ();
	public delegate void ErrorNortifyInvoker (int lineNumber, String message);
	public delegate String GetSourceInvoker ();

	public class Interp
	{
		Thread thread;
		int ip;
		Environ environ;
		String src;
		Stack<subroutineStackItem> subroutineStack;
		Stack<forDoStackItem> forDoStack;
		/// <summary>
		/// Variables A to Z occupy the first 52 bytes as little-endian 16-bit words; array access
		/// indexes from a variable's value into the rest.
		/// </summary>
		Byte[] dataSpace;
		/// <summary>
		/// Remainder of the most recent '/', read back by the unary '%'; Run resets it to 0.
		/// </summary>
		int lastMod;
		/// <summary>
		/// Line number passed to ErrorNortify; -1 until a line is read, and restored by returns and
		/// loop restarts.
		/// </summary>
		int currentLineNumber = -1;

		/// <summary>
		/// Shared by all instances; the ' statement replaces it with a newly seeded generator.
		/// </summary>
		static Random random;
		static UnaryOperation[] unaryOperations;
		static BinaryOperation[] binaryOperations;

		static Interp ()
		{
			random = new Random ((int)DateTime.Now.Ticks);

			unaryOperations = new UnaryOperation[5] {
				new UnaryOperation {
					Name = '-',
					Action = delegate(int x, int lastMod) {
						// Two's-complement negation kept to 16 bits, so 5 gives 65531 rather than
						// -5.
						return (~(x) + 1) & 0xffff;
					}
				},
				new UnaryOperation {
					Name = '+',
					Action = delegate(int x, int lastMod) {
						return x;
					}
				},
				new UnaryOperation {
					Name = '%',
					Action = delegate(int x, int lastMod) {
						// A term must still follow '%', because 項 parses one before calling any
						// unary action; its value is ignored.
						return lastMod;
					}
				},
				new UnaryOperation {
					Name = '\'',
					Action = delegate(int x, int lastMod) {
						// Random.Next throws when x is negative, and 項 reports it.
						return random.Next (x);
					}
				},
				new UnaryOperation {
					Name = '#',
					Action = delegate(int x, int lastMod) {
						if (x == 0) {
							return 1;
						} else {
							return 0;
						}
					}
				}
			};

			// Order matters: '<>' and '<=' come before '<', and '>=' before '>', so 式 tries the
			// two-character operators first.
			binaryOperations = new BinaryOperation[10] {
				new BinaryOperation {
					Name = "+",
					Action = delegate(int x, int y, Interp dummy) {
						return x + y;
					}
				},
				new BinaryOperation {
					Name = "-",
					Action = delegate(int x, int y, Interp dummy) {
						return x - y;
					}
				},
				new BinaryOperation {
					Name = "*",
					Action = delegate(int x, int y, Interp dummy) {
						return x * y;
					}
				},
				new BinaryOperation {
					Name = "/",
					Action = delegate(int x, int y, Interp interp) {
						// C# division truncates toward zero, so -7 / 2 returns -3 and leaves
						// lastMod at -1; a zero y throws DivideByZeroException, which 式 reports.
						interp.lastMod = x % y;
						return x / y;
					}
				},
				new BinaryOperation {
					Name = "=",
					Action = delegate(int x, int y, Interp dummy) {
						if (x == y) {
							return 1;
						} else {
							return 0;
						}
					}
				},
				new BinaryOperation {
					Name = "<>",
					Action = delegate(int x, int y, Interp dummy) {
						if (x == y) {
							return 0;
						} else {
							return 1;
						}
					}
				},
				new BinaryOperation {
					Name = "<=",
					Action = delegate(int x, int y, Interp dummy) {
						if (x > y) {
							return 0;
						} else {
							return 1;
						}
					}
				},
				new BinaryOperation {
					Name = ">=",
					Action = delegate(int x, int y, Interp dummy) {
						if (x < y) {
							return 0;
						} else {
							return 1;
						}
					}
				},
				new BinaryOperation {
					Name = "<",
					Action = delegate(int x, int y, Interp dummy) {
						if (x >= y) {
							return 0;
						} else {
							return 1;
						}
					}
				},
				new BinaryOperation {
					Name = ">",
					Action = delegate(int x, int y, Interp dummy) {
						if (x <= y) {
							return 0;
						} else {
							return 1;
						}
					}
				}
			};
		}

		/// <summary>
		/// Skips spaces, tabs and CRs but stops at '\n'; the trailing newline Run guarantees keeps
		/// the scan inside the string.
		/// </summary>
		void skipWhiteSpaces ()
		{
			while (Util.IsWhiteSpace (src[ip])) {
				ip++;
			}
		}

		/// <summary>
		/// After skipping whitespace the expected character must be next; otherwise ErrorNortify is
		/// called, ip stays on the mismatched character and true is returned.
		/// </summary>
		Boolean skipChar (Char ch)
		{
			skipWhiteSpaces ();
			if (src[ip] != ch) {
				environ.ErrorNortify (currentLineNumber, String.Format ("[{0}]が必要ですが、[{1}]でした。", ch.ToString (), src[ip].ToString ()));
				return true;
			}
			ip++;
			return false;
		}

		Boolean skipEqual ()
		{
			return skipChar ('=');
		}

		/// <summary>
		/// Reports nothing: true means the text matched and was consumed, while false leaves ip
		/// moved only past skipped whitespace.
		/// </summary>
		Boolean tryString (string target)
		{
			skipWhiteSpaces ();
			for (int n = 0; n < target.Length; n++) {
				if (ip + n >= src.Length) {
					return false;
				}
				if (src[ip + n] != target[n]) {
					return false;
				}
			}
			ip += target.Length;
			return true;
		}

		int searchLine (int number)
		{
			for (int n = 0;;) {
				if (n >= src.Length) {
					return src.Length;
				}
				if (Util.IsNumber (src[n])) {
					int start = n;
					while (Util.IsNumber(src[n])) {
						n++;
					}
					currentLineNumber = int.Parse (src.Substring (start, n - start));
					if (currentLineNumber >= number) {
						return start;
					}
				}
				while (src[n++] != '\n');
			}
		}

		/// <summary>
		/// Reads a variable as a little-endian word, giving 0 to 65535.
		/// </summary>
		int readVar (Char varName)
		{
			return dataSpace[(varName - 'A') * 2] + (dataSpace[(varName - 'A') * 2 + 1] << 8);
		}

		/// <summary>
		/// Parses one term into number: a decimal literal, $ with hex digits or else a character
		/// input, ? for numeric input, a quoted character constant, a variable or array element, a
		/// parenthesised expression, or a unary operator applied to the following term.
		/// </summary>
		Boolean 項 (out int number)
		{
			number = 0;
			skipWhiteSpaces ();
			int start = ip;
			if (src[ip] >= '0' && src[ip] <= '9') {
				while (Util.IsNumber(src[ip])) {
					ip++;
				}
				number = int.Parse (src.Substring (start, ip - start));
			} else if (src[ip] == '$') {
				ip++;
				if (Util.IsHexNumber (src[ip])) {
					while (Util.IsHexNumber(src[ip])) {
						ip++;
					}
					number = Convert.ToInt32 (src.Substring (start + 1, ip - start - 1), 16);
				} else {
					number = environ.InputChar ();
				}
			} else if (src[ip] == '?') {
				ip++;
				number = environ.InputNumber ();
			} else if (src[ip] == '"') {
				// A character constant needs exactly one character between the quotes and yields
				// that character's code.
				if (src[ip + 1] == '\n' || src[ip + 2] != '"') {
					environ.ErrorNortify (currentLineNumber, "文字定数が正しく\"で閉じていません。");
					return true;
				}
				number = src[ip + 1];
				ip += 3;
			} else if (src[ip] >= 'A' && src[ip] <= 'Z') {
				Char varName = src[ip++];
				// Only the first letter names the variable; following uppercase letters are
				// skipped, so COUNT reads the same slot as C.
				while (Util.IsAlpha(src[ip])) {
					ip++;
				}
				if (src[ip] == '(') {
					ip++;
					int index;
					if (式 (out index))
						return true;
					// The variable holds a base byte offset and each element is two bytes, so with
					// B holding 100, B(3) reads bytes 106 and 107.
					int offset = readVar (varName) + index * 2;

					// Length - 1 keeps both bytes of the word inside the buffer.
					if (offset < 0 || offset >= dataSpace.Length - 1) {
						environ.ErrorNortify (currentLineNumber, "配列の添え字[" + offset + "]は範囲外です。");
						return true;
					}
					if (skipChar (')')) {
						return true;
					}
					number = dataSpace[offset] + (dataSpace[offset + 1] << 8);
				} else if (src[ip] == ':') {
					ip++;
					int index;
					if (式 (out index))
						return true;
					// Byte element: the index is a plain byte offset, opened by ':' yet still
					// closed by ')'.
					int offset = readVar (varName) + index;

					if (offset < 0 || offset >= dataSpace.Length) {
						environ.ErrorNortify (currentLineNumber, "配列の添え字[" + offset + "]は範囲外です。");
						return true;
					}
					if (skipChar (')')) {
						return true;
					}
					number = dataSpace[offset];
				} else {
					number = readVar (varName);
				}
			} else if (src[ip] == '(') {
				ip++;
				if (式 (out number))
					return true;

				if (skipChar (')')) {
					return true;
				}
			} else {
				// A unary operator binds to the following term only, so -2*3 is (-2)*3.
				foreach (var op in unaryOperations) {
					if (src[ip] == op.Name) {
						ip++;
						int temp;
						if (項 (out temp))
							return true;
						try {
							number = op.Action (temp, lastMod);
						} catch (ArgumentOutOfRangeException) {
							environ.ErrorNortify (currentLineNumber, "乱数の範囲[" + temp + "]は負です。");
							return true;
						}
						return false;
					}
				}
				environ.ErrorNortify (currentLineNumber, String.Format ("解釈できない文字です。[{0}]", src[ip].ToString ()));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Folds operators strictly left to right with no precedence, so 1+2*3 gives 9. An operator
		/// must follow the previous term directly: whitespace after a term ends the expression.
		/// </summary>
		Boolean 式 (out int result)
		{
			result = 0;
			int number;
			if (項 (out number))
				return true;

			Boolean flag;
			do {
				flag = false;
				foreach (var op in binaryOperations) {
					// A two-character name needs both characters to match; a one-character name
					// matches on its first alone.
					if (src[ip] == op.Name[0] && (op.Name.Length != 2 || src[ip + 1] == op.Name[1])) {
						ip += op.Name.Length;
						int temp;
						if (項 (out temp))
							return true;
						try {
							number = op.Action (number, temp, this);
						} catch (DivideByZeroException) {
							environ.ErrorNortify (currentLineNumber, "0で除算しました。");
							return true;
						}
						flag = true;
						break;
					}
				}
			} while(flag);

			result = number;
			return false;
		}

		/// <summary>
		/// Each line must begin with a decimal number, and its statements are separated only by
		/// whitespace. Returning from here, whether on error, on #=-1 or at the end of source, ends
		/// the run.
		/// </summary>
		void interpMain ()
		{
			while (ip < src.Length) {
				if (!Util.IsNumber(src[ip])) {
					environ.ErrorNortify (-1, "半角数字以外で始まっている行があります。");
					return;
				}
				int start = ip;
				while (Util.IsNumber(src[ip])) {
					ip++;
				}
				currentLineNumber = int.Parse (src.Substring (start, ip - start));
				// Digits not followed by whitespace cause the whole line to be skipped unexecuted.
				if (!Util.IsWhiteSpace (src[ip])) {
					ip = src.IndexOf ('\n', ip) + 1;
					continue;
				}

				while (true) {
					skipWhiteSpaces ();
					if (src[ip] == '\n') {
						ip++;
						break;
					} else if (src[ip] >= 'A' && src[ip] <= 'Z') {
						Char varName = src[ip++];
						while (Util.IsAlpha(src[ip])) {
							ip++;
						}

						// 配列？
						Boolean byteFlag = src[ip] == ':';
						int offset;
						if (src[ip] == '(') {
							ip++;
							int index;
							if (式 (out index))
								return;
							offset = readVar (varName) + index * 2;
							if (offset < 0 || offset >= dataSpace.Length - 1) {
								environ.ErrorNortify (currentLineNumber, "配列の添え字[" + offset + "]は範囲外です。");
								return;
							}
							if (skipChar (')')) {
								return;
							}
						} else if (src[ip] == ':') {
							ip++;
							int index;
							if (式 (out index))
								return;
							offset = readVar (varName) + index;
							if (offset < 0 || offset >= dataSpace.Length) {
								environ.ErrorNortify (currentLineNumber, "配列の添え字[" + offset + "]は範囲外です。");
								return;
							}
							if (skipChar (')')) {
								return;
							}
						} else {
							// Plain variable: its own two bytes.
							offset = (varName - 'A') * 2;
						}

						if (skipEqual ()) {
							return;
						}
						int temp;
						if (式 (out temp)) {
							return;
						}
						//変数更新
						if (byteFlag) {
							// Only the low byte or two low bytes are stored, so a word result of
							// 65537 reads back as 1.
							dataSpace[offset] = (byte)temp;
						} else {
							dataSpace[offset] = (byte)temp;
							dataSpace[offset + 1] = (byte)(temp >> 8);
						}

						skipWhiteSpaces ();

						// A comma after an assignment opens a counted loop: the limit is a single
						// term, and the body restarts right after it on the same line.
						if (src[ip] == ',') {
							ip++;

							forDoStackItem d = new forDoStackItem ();
							d.isDo = false;
							d.isByte = byteFlag;
							d.offset = offset;
							if (項 (out d.endValue))
								return;
							d.restartIP = ip;
							d.currentLineNumber = currentLineNumber;
							forDoStack.Push (d);
						}
					} else if (src[ip] == '#') {
						ip++;
						if (skipEqual ()) {
							return;
						}
						// #=-1 ends the program.
						if (tryString ("-1")) {
							return;
						}
						int number;
						if (式 (out number)) {
							return;
						}
						// break leaves the statement loop so the outer loop reads the target
						// line's number.
						ip = searchLine (number);
						break;
					} else if (src[ip] == '!') {
						ip++;
						if (skipEqual ()) {
							return;
						}
						int newLineNumber;
						if (式 (out newLineNumber)) {
							return;
						}
						subroutineStackItem line = new subroutineStackItem ();
						// The return point is right after the call's expression, so statements
						// after it on the same line run once ']' returns.
						line.restartIP = ip;
						line.currentLineNumber = currentLineNumber;
						subroutineStack.Push (line);
						ip = searchLine (newLineNumber);
						break;
					} else if (src[ip] == ']') {
						ip++;
						if (subroutineStack.Count == 0) {
							environ.ErrorNortify (currentLineNumber, "リターン先がスタックにありません。");
							return;
						}
						subroutineStackItem line = subroutineStack.Pop ();
						ip = line.restartIP;
						currentLineNumber = line.currentLineNumber;
					} else if (src[ip] == ';') {
						ip++;

						if (skipEqual ()) {
							return;
						}

						int temp;
						if (式 (out temp)) {
							return;
						}
						// A zero condition skips the rest of the line; any other value continues
						// with the next statement.
						if (temp == 0) {
							// 行を抜ける
							while (src[ip++] != '\n')
								;
							break;
						}
					} else if (src[ip] == '@') {
						ip++;
						skipWhiteSpaces ();

						if (src[ip] == '=') {
							//終端処理
							ip++;
							int endValue;
							if (式 (out endValue))
								return;
							if (forDoStack.Count == 0) {
								environ.ErrorNortify (currentLineNumber, "@戻り先がスタックにありません。");
								return;
							}
							// A do loop repeats while the value is 0 and is popped otherwise; a
							// counted loop stores the value in its variable and repeats until it
							// exceeds the limit. With A=1,3 and @=A+1 the body runs for A = 1, 2
							// and 3, and the loop ends when A becomes 4.
							forDoStackItem item = forDoStack.Peek ();
							if (item.isDo) {
								if (endValue == 0) {
									ip = item.restartIP;
									currentLineNumber = item.currentLineNumber;
								} else {
									forDoStack.Pop ();
								}
							} else {
								if (item.isByte) {
									dataSpace[item.offset] = (byte)endValue;
								} else {
									dataSpace[item.offset] = (byte)endValue;
									dataSpace[item.offset + 1] = (byte)(endValue >> 8);
								}
								if (item.endValue < endValue) {
									forDoStack.Pop ();
								} else {
									ip = item.restartIP;
									currentLineNumber = item.currentLineNumber;
								}
							}
						} else {
							//ループ
							forDoStackItem item = new forDoStackItem ();
							// A bare @ marks a do loop whose body starts right after it.
							item.isDo = true;
							item.restartIP = ip;
							item.currentLineNumber = currentLineNumber;
							forDoStack.Push (item);
						}
					} else if (src[ip] == '"') {
						ip++;
						int textStart = ip;
						// Prints up to the closing quote; reaching '\n' first is an error.
						do {
							if (src[ip] == '\n') {
								environ.ErrorNortify (currentLineNumber, "文字列が閉じていません。");
								return;
							}
						} while (src[ip++] != '"');
						environ.OutputString (src.Substring (textStart, ip - textStart - 1));
					} else if (src[ip] == '/') {
						ip++;
						environ.OutputString ("\r\n");
					} else if (src[ip] == '?') {
						ip++;
						// Default is decimal; ?? prints four hex digits, ?$ the low byte as two,
						// and ?(5)=42 prints three spaces then 42.
						Func<int,String> func = (n) => n.ToString ();

						if (src[ip] == '?') {
							ip++;
							func = (n) => n.ToString ("X4");
						} else if (src[ip] == '$') {
							ip++;
							func = (n) => (n & 0xff).ToString ("X2");
						} else if (src[ip] == '(') {
							ip++;
							int width;
							if (式 (out width)) {
								return;
							}
							if (skipChar (')')) {
								return;
							}
							// String.Format alignment: a negative width pads on the right instead.
							func = (n) => String.Format ("{0," + width.ToString () + "}", n);
						}

						if (skipEqual ()) {
							return;
						}
						int temp;
						if (式 (out temp)) {
							return;
						}
						environ.OutputString (func (temp));
					} else if (src[ip] == '$') {
						ip++;
						if (skipEqual ()) {
							return;
						}
						int temp;
						if (式 (out temp)) {
							return;
						}
						environ.OutputString (new String ((Char)temp, 1));
					} else if (src[ip] == '.') {
						ip++;
						if (skipEqual ()) {
							return;
						}
						int temp;
						if (式 (out temp)) {
							return;
						}
						if (temp < 0) {
							environ.ErrorNortify (currentLineNumber, "空白の数[" + temp + "]は負です。");
							return;
						}
						environ.OutputString (new String (' ', temp));
					} else if (src[ip] == '\'') {
						ip++;
						if (skipEqual ()) {
							return;
						}
						int temp;
						if (式 (out temp)) {
							return;
						}
						// Replacing the shared generator makes later ' results repeat for a given
						// seed.
						random = new Random (temp);
					} else {
						environ.ErrorNortify (currentLineNumber, String.Format ("解釈できない文字です。[{0}]", src[ip].ToString ()));
						return;
					}
				}
			}
		}

		/// <summary>
		/// Terminated is raised after interpMain returns, whether the program finished or stopped
		/// on an error.
		/// </summary>
		void interpThreadProc ()
		{
			interpMain ();
			environ.Terminated ();
		}

		/// <summary>
		/// Resets all per-run state and returns once the thread starts, so the Environ callbacks
		/// run on that thread.
		/// </summary>
		public void Run (Environ environ)
		{
			ip = 0;
			this.environ = environ;
			src = environ.GetSource ();

			// The scanners stop on '\n' and index without bounds checks, so the source must end
			// with one.
			if (!src.EndsWith ("\n")) {
				src = src + "\r\n";
			}

			subroutineStack = new Stack<subroutineStackItem> ();
			forDoStack = new Stack<forDoStackItem> ();

			// Zero-filled, so every variable starts at 0.
			dataSpace = new Byte[0x8000];

			lastMod = 0;

			thread = new Thread (interpThreadProc);
			thread.Start ();
		}

	}
}
