// The example device: starts BranoTor.Droid.MainActivity on the Android stand-in, then reads one user action a line
// from standard input and prints what the screen shows. Type "help" for the actions.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Android.App;
using Android.Views;
using Xamarin.Forms.Headless;
using ZXing.Net.Mobile.Forms;

namespace BranoTor.Example
{
	public static class Device
	{
		const string Help = @"show | tap NAME-OR-TEXT | type NAME TEXT | toggle NAME-OR-TEXT on|off | pick LIST ITEM-TEXT
answer TEXT | scan CODE | key KEYCODE (e.g. Enter) | back | wait | quit";

		public static int Main(string[] args)
		{
			Activity activity = null;
			// The launched activity is kept so the key action can dispatch to it.
			Driver.Run(() => activity = Activity.Launch(typeof(BranoTor.Droid.MainActivity).Assembly));
			Show();
			var lines = new BlockingCollection<string>();
			// A background thread feeds standard input into the collection; at end of input it
			// completes adding, which makes NextLine return null.
			new Thread(() => { string read; while ((read = Console.ReadLine()) != null) lines.Add(read); lines.CompleteAdding(); }) { IsBackground = true }.Start();
			string line;
			while ((line = NextLine(lines)) != null)
			{
				line = line.Trim();
				// Blank lines and lines starting with # are skipped, so a script file can carry
				// comments.
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				Console.WriteLine("> " + line);
				var parts = line.Split(' ', 2);
				var rest = parts.Length > 1 ? parts[1] : "";
				try
				{
					switch (parts[0].ToLowerInvariant())
					{
						case "show": Show(); break;
						case "tap": Driver.Tap(rest); break;
						// Only the first word of rest is the name: "type Name John Smith" gives
						// Driver.Type("Name", "John Smith").
						case "type": var t = rest.Split(' ', 2); Driver.Type(t[0], t.Length > 1 ? t[1] : ""); break;
						// The last space separates the state, so names may contain spaces: "toggle
						// Send email on" gives ("Send email", true), and any state other than "on"
						// means off; with no space, Substring throws and the error is reported
						// below.
						case "toggle": var i = rest.LastIndexOf(' '); Driver.Toggle(rest.Substring(0, i), rest.Substring(i + 1) == "on"); break;
						case "pick": var p = rest.Split(' ', 2); Driver.Pick(p[0], p.Length > 1 ? p[1] : ""); break;
						case "answer": Driver.Answer(rest); break;
						case "scan": Driver.Run(() => { if (!ZXingScannerPage.PresentCode(rest)) Console.WriteLine("! nothing is scanning"); }); break;
						// Case is ignored, so "key enter" works; an unknown name makes Enum.Parse
						// throw, which is reported below.
						case "key": var key = Enum.Parse<Keycode>(rest, true); Driver.Run(() => Console.WriteLine(activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, key)) ? "(key handled by the app)" : "(key passed on)")); break;
						case "back": Driver.Back(); break;
						case "wait": Driver.Wait(); break;
						case "quit": return 0;
						// Any unknown action word, "help" included, prints the list of actions.
						default: Console.WriteLine(Help); break;
					}
				}
				catch (Exception e)
				{
					// A failing action is printed, and the loop goes on to the next line.
					Report(e);
				}
			}
			return 0;
		}

		// The next action; until it comes, the app's main thread goes on as a phone's does. Null at the end of the input.
		static string NextLine(BlockingCollection<string> lines)
		{
			while (true)
			{
				try
				{
					Driver.RunUntil(() => lines.Count > 0 || lines.IsAddingCompleted);
				}
				catch (Exception e)
				{
					Report(e);
					// An exception raised by the app while waiting is printed, and waiting
					// resumes.
					continue;
				}
				if (lines.TryTake(out var line))
					return line;
				// Reached when TryTake gets nothing: if adding is complete and every line has been
				// taken, the input has ended.
				if (lines.IsCompleted)
					return null;
			}
		}

		static void Report(Exception e)
		{
			// When BRANOTOR_TRACE is set to any value, the full exception with its stack trace is
			// printed instead of only the message.
			Console.WriteLine("! " + (Environment.GetEnvironmentVariable("BRANOTOR_TRACE") != null ? e.ToString() : e.Message));
		}

		static void Show()
		{
			Console.WriteLine(Driver.Describe());
		}
	}
}
