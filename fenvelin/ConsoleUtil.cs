/*
 * Console output helpers: colored writes that put back the prior foreground color, a region
 * clearer, and an arrow-key menu. ReadMenuChoice draws its choices from the current cursor row
 * with RenderMenu, redraws them on each Up or Down press, and then blanks those rows with
 * ClearRegion. While the menu is shown, Program.TemporaryHeight is raised by the number of
 * choices, and it is lowered again in finally.
 */
using System;

namespace fenvelin {

	public static class ConsoleUtil {

		public static void WriteColoredLine(string line, ConsoleColor color) {
			// The caller's color is saved so it is restored after the line is written.
			var prior = Console.ForegroundColor;
			Console.ForegroundColor = color;
			Console.WriteLine(line);
			Console.ForegroundColor = prior;
		}

		public static void WriteColored(string text, ConsoleColor color) {
			// Null or empty text writes nothing and never touches the color.
			if (string.IsNullOrEmpty(text)) {
				return;
			}

			var prior = Console.ForegroundColor;
			Console.ForegroundColor = color;
			Console.Write(text);
			Console.ForegroundColor = prior;
		}


		public static void WriteInfoMessage(string open, object val, string close) {
			WriteColored(open, ConsoleColor.DarkGray);
			// val must be non-null, since ToString is called on it.
			WriteColored(val.ToString(), ConsoleColor.DarkYellow);
			WriteColored(close, ConsoleColor.DarkGray);
		}

		public static void ClearRegion(int cursorOffset, int lines) {
			Console.SetCursorPosition(0, cursorOffset);
			for (var i = 0; i < lines; i++) {
				// Writes two window widths per line, so wrapped leftovers are blanked too.
				Console.Write(new string(' ', Console.WindowWidth*2));
			}
			Console.SetCursorPosition(0, cursorOffset);
		}

		/// <summary>
		/// Returns the chosen index, or -1 on Escape when allowed. Up and Down clamp at the ends,
		/// and the menu rows are always cleared afterwards.
		/// </summary>
		public static int ReadMenuChoice(int startPos, bool allowEscape, params string[] choices) {
			// get 1 past top of console
			Program.TemporaryHeight += choices.Length;
			// Both RenderMenu and ClearRegion work from this row, so the menu is drawn and erased
			// in the same place.
			var cursorOffset = Console.CursorTop;
			var choice = startPos;

			Console.CursorVisible = false;
			try {
				RenderMenu(cursorOffset, choice, choices);
				ConsoleKeyInfo keyinfo;
				do {
					keyinfo = Console.ReadKey(true);
					if (allowEscape && keyinfo.Key == ConsoleKey.Escape) {
						choice = -1;
						break;
					} else if (keyinfo.Key == ConsoleKey.Enter) {
						break;
					}

					if (keyinfo.Key == ConsoleKey.UpArrow) {
						choice--;
						if (choice < 0) {
							choice = 0;
						}
						RenderMenu(cursorOffset, choice, choices);

					} else if (keyinfo.Key == ConsoleKey.DownArrow) {
						choice++;
						if (choice >= choices.Length) {
							choice = choices.Length - 1;
						}
						RenderMenu(cursorOffset, choice, choices);
					}

				} while (true);

				Console.SetCursorPosition(0, cursorOffset + choices.Length);
				return choice;

			} finally {
				// Runs after Enter, after Escape and on exceptions alike.
				ClearRegion(cursorOffset, choices.Length);
				Console.CursorVisible = true;
				Program.TemporaryHeight -= choices.Length;
			}
		}

		private static void RenderMenu(int cursorOffset, int pos, string[] choices) {
			Console.SetCursorPosition(0, cursorOffset);
			for (var i = 0; i < choices.Length; i++) {
				// For example, pos 1 of three choices highlights only the second row, in dark blue
				// on gray.
				if (i == pos) {
					Console.BackgroundColor = ConsoleColor.Gray;
					Console.ForegroundColor = ConsoleColor.DarkBlue;
				}
				Console.WriteLine(choices[i]);
				// Resets after every row so only the selected row is highlighted.
				Console.ResetColor();
			}
			// Leaves the cursor on the selected row.
			Console.SetCursorPosition(0, cursorOffset + pos);
		}

	}
}
