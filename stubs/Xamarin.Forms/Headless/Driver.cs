// Stand-in for the device itself (headless Xamarin.Forms): the main thread, the screen as text, a person's taps, typing and dialog answers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms.Headless
{
	public class Dialog
	{
		public string Kind;
		public string Title;
		public string Message;
		public List<string> Buttons = new List<string>();
		public string Cancel;
		public bool FreeText;                 // prompts: any text is an answer
		public Func<string, string> Check;    // returns why an answer can't be taken, or null
		internal TaskCompletionSource<string> Done;

		public override string ToString()
		{
			var head = string.Join(" | ", new[] { Title, Message }.Where(s => !string.IsNullOrEmpty(s)));
			return (head + " " + string.Join(" ", Buttons.Select(b => $"[{b}]"))).Trim();
		}
	}

	public static class Driver
	{
		sealed class MainContext : SynchronizationContext
		{
			internal int Pending;
			internal bool Dead;
			public override void Post(SendOrPostCallback d, object state) { if (!Dead) Driver.Post(() => d(state)); }
			public override void Send(SendOrPostCallback d, object state) => d(state);
			public override void OperationStarted() => Interlocked.Increment(ref Pending);
			public override void OperationCompleted() => Interlocked.Decrement(ref Pending);
			public override SynchronizationContext CreateCopy() => this;
		}

		sealed class Timer
		{
			public DateTime Due;
			public TimeSpan Every;
			public Func<bool> Callback;
		}

		static readonly object gate = new object();
		static readonly Queue<Action> queue = new Queue<Action>();
		static readonly List<Timer> timers = new List<Timer>();
		static readonly List<Dialog> dialogs = new List<Dialog>();
		static MainContext context = new MainContext();
		static DateTime lastPost = DateTime.UtcNow;

		public static TextWriter Out { get; set; } = Console.Out;

		public static void Print(string kind, string text)
		{
			lock (gate) Out.WriteLine($"[{kind}] {text}");
		}

		public static void Post(Action action)
		{
			lock (gate)
			{
				queue.Enqueue(action);
				lastPost = DateTime.UtcNow;
				Monitor.PulseAll(gate);
			}
		}

		public static void Run(Action action)
		{
			Post(action);
			RunUntilIdle();
		}

		internal static void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			lock (gate) timers.Add(new Timer { Due = DateTime.UtcNow + interval, Every = interval, Callback = callback });
		}

		// Pumps the main thread here until the queue is empty and nothing is left to wait for (see the brief in the class header).
		// The user waits a moment: as RunUntilIdle, but also for work that no handler awaits (until nothing is posted for 1.5 s,
		// or, on a page whose clock keeps posting, until no handler has run for 5 s).
		public static void Wait() => RunUntilIdle(settle: true);

		public static void RunUntilIdle(int maxMilliseconds = 30000, bool settle = false)
		{
			var handlersDone = DateTime.UtcNow;
			lock (gate) lastPost = handlersDone;
			Pump((ctx, now) =>
			{
				if (ctx.Pending > 0) handlersDone = now;
				return !settle && ctx.Pending <= 0 || dialogs.Any(d => d.Kind != "progress") || (now - lastPost).TotalMilliseconds > 1500
					|| settle && (now - handlersDone).TotalMilliseconds > 5000;
			}, maxMilliseconds);
		}

		// The main thread while the user looks at the screen, as a phone's: posted work, due timers, replies and delays run until done() is true.
		public static void RunUntil(Func<bool> done) => Pump((ctx, now) => done(), int.MaxValue);

		static void Pump(Func<MainContext, DateTime, bool> done, int maxMilliseconds)
		{
			var previous = SynchronizationContext.Current;
			var ctx = context;
			SynchronizationContext.SetSynchronizationContext(ctx);
			var clock = Stopwatch.StartNew();
			try
			{
				while (true)
				{
					if (clock.ElapsedMilliseconds > maxMilliseconds)
						throw new TimeoutException($"The main thread was still busy after {maxMilliseconds} ms.");
					Action next = null;
					lock (gate)
					{
						if (queue.Count > 0) next = queue.Dequeue();
						else
						{
							var now = DateTime.UtcNow;
							var due = timers.Where(t => t.Due <= now).OrderBy(t => t.Due).FirstOrDefault();
							if (due != null)
							{
								timers.Remove(due);
								next = () => { if (due.Callback()) lock (gate) { due.Due = DateTime.UtcNow + due.Every; timers.Add(due); } };
							}
							else if (done(ctx, now)) return;
							else
							{
								var wait = timers.Count == 0 ? 50 : Math.Clamp((int)(timers.Min(t => t.Due) - now).TotalMilliseconds, 1, 50);
								Monitor.Wait(gate, wait);
							}
						}
					}
					next?.Invoke();
				}
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(previous);
			}
		}

		public static Page CurrentPage
		{
			get
			{
				var page = Application.Current?.MainPage;
				while (page is NavigationPage nav) page = nav.CurrentPage;
				return page;
			}
		}

		public static IReadOnlyList<Dialog> Dialogs
		{
			get { lock (gate) return dialogs.ToList(); }
		}

		public static Task<string> Open(Dialog dialog)
		{
			dialog.Done = new TaskCompletionSource<string>();
			lock (gate) dialogs.Add(dialog);
			Print(dialog.Kind, dialog.ToString());
			return dialog.Done.Task;
		}

		// Takes a dialog off the screen without an answer (its task never completes), as when the app hides it.
		public static void Close(Dialog dialog)
		{
			lock (gate) dialogs.Remove(dialog);
		}

		public static void Answer(string text)
		{
			var d = Dialogs.LastOrDefault() ?? throw new InvalidOperationException("No dialog is open.");
			Answer(d, text);
		}

		public static void Answer(Dialog dialog, string text)
		{
			var answer = text == "Cancel" && !dialog.Buttons.Contains("Cancel") ? dialog.Cancel : text;
			if (answer == null ? dialog.Kind != "actionsheet" : !dialog.FreeText && !dialog.Buttons.Contains(answer))
				throw new ArgumentException($"\"{text}\" is not a button of the {dialog.Kind} {dialog}");
			var why = dialog.Check?.Invoke(answer);
			if (why != null) throw new ArgumentException(why);
			Close(dialog);
			Run(() => dialog.Done.TrySetResult(answer));
		}

		public static T Find<T>(string name) where T : class
			=> (Tree(CurrentPage, true).FirstOrDefault(e => e.StyleId == name) ?? Tree(CurrentPage, false).FirstOrDefault(e => e.StyleId == name)) as T;

		// Elements under root in order; with visibleOnly, hidden subtrees and tabs not shown are left out.
		static IEnumerable<Element> Tree(Element root, bool visibleOnly)
		{
			if (root == null || (visibleOnly && root is VisualElement v && !v.IsVisible)) yield break;
			yield return root;
			var kids = visibleOnly && root is IMultiPage m ? new Element[] { m.Current } : root.LogicalChildren;
			foreach (var kid in kids.ToList())
				foreach (var e in Tree(kid, visibleOnly)) yield return e;
		}

		static IEnumerable<string> Texts(Element e)
		{
			switch (e)
			{
				case TextCell t: return new[] { t.Text, t.Detail };
				case SwitchCell s: return new[] { s.Text + ": " + (s.On ? "on" : "off") };
				case Label l: return new[] { l.Text };
				case Button b: return new[] { b.Text };
				case InputView i: return new[] { i.Text };
				default: return e.LogicalChildren.Where(c => !(c is VisualElement v) || v.IsVisible).SelectMany(Texts);
			}
		}

		static string CellText(Cell cell)
		{
			var text = string.Join(" | ", Texts(cell).Where(s => !string.IsNullOrEmpty(s)));
			return text.Length > 0 ? text : cell.BindingContext?.ToString() ?? "";
		}

		public static string Describe()
		{
			var page = CurrentPage;
			var sb = new StringBuilder();
			if (page == null) return "(no page)";
			sb.AppendLine($"Page: {page.GetType().Name} \"{page.Title}\"");
			if (page is IMultiPage tabs)
				sb.AppendLine("Tabs: " + string.Join(" | ", tabs.Pages.Select(p => p == tabs.Current ? $"[{p.Title}]" : p.Title)));
			Describe(page, sb);
			foreach (var d in Dialogs) sb.AppendLine($"Dialog {d.Kind}: {d}");
			return sb.ToString();
		}

		static void Describe(Element e, StringBuilder sb)
		{
			if (e is VisualElement ve && !ve.IsVisible) return;
			string head = e.GetType().Name + (e.StyleId != null ? " " + e.StyleId : "");
			string off = e is VisualElement v && !v.IsEnabled ? " (disabled)" : "";
			switch (e)
			{
				case Label l: sb.AppendLine($"{head}: {l.Text}"); return;
				case Button b: sb.AppendLine($"{head}: {b.Text}{off}"); return;
				case Entry en: sb.AppendLine($"{head}: \"{(en.IsPassword && !string.IsNullOrEmpty(en.Text) ? new string('*', en.Text.Length) : en.Text)}\"{(string.IsNullOrEmpty(en.Text) && en.Placeholder != null ? " (" + en.Placeholder + ")" : "")}{off}"); return;
				case Editor ed: sb.AppendLine($"{head}: \"{ed.Text}\"{off}"); return;
				case Switch sw: sb.AppendLine($"{head}: {(sw.IsToggled ? "on" : "off")}{off}"); return;
				case Image img: sb.AppendLine($"{head}: {img.Source}"); return;
				case ListView lv:
					sb.AppendLine($"{head}: {lv.Cells.Count} items");
					for (int i = 0; i < lv.Cells.Count; i++) sb.AppendLine($"  {i + 1}. {CellText(lv.Cells[i])}{(Equals(lv.SelectedItem, lv.Cells[i].BindingContext) && lv.SelectedItem != null ? " (selected)" : "")}");
					return;
				case TableView tv:
					sb.AppendLine(head);
					foreach (var section in tv.Root ?? new TableRoot())
					{
						if (!string.IsNullOrEmpty(section.Title)) sb.AppendLine($"  [{section.Title}]");
						foreach (var cell in section) sb.AppendLine($"  - {CellText(cell)}");
					}
					return;
				case Page p when p != CurrentPage:
					if (!(p.Parent is IMultiPage)) sb.AppendLine(head);
					break;
				case Layout _ when e.StyleId != null:
					sb.AppendLine(head);
					break;
			}
			var kids = e is IMultiPage m ? new Element[] { m.Current } : e.LogicalChildren;
			foreach (var kid in kids.ToList()) if (kid != null) Describe(kid, sb);
		}

		static Exception Missing(string what) => new InvalidOperationException($"{what} on {CurrentPage?.Headline ?? "(no page)"}.\n{Describe()}");

		// As on the phone, nothing behind an open alert, action sheet or prompt takes an action: the dialog is answered first.
		static void NoDialogOpen()
		{
			var open = Dialogs.LastOrDefault(d => d.Kind != "progress");
			if (open != null) throw new InvalidOperationException($"The {open.Kind} \"{open}\" is open: answer it first.");
		}

		static void Usable(Element e, string key)
		{
			if (!Tree(CurrentPage, true).Contains(e)) throw Missing($"\"{key}\" is not visible");
			if (e is VisualElement v && !v.IsEnabled || e is Cell c && !c.IsEnabled) throw Missing($"\"{key}\" is disabled");
		}

		static Action TapAction(Element e)
		{
			switch (e)
			{
				case Button b: return b.SendClicked;
				case View v when v.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
					return () => { foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(v); };
				case Cell c when c.Parent is ListView lv: return () => lv.TapRow(lv.Cells.ToList().IndexOf(c));
				case Cell c: return c.OnTapped;
				default: return null;
			}
		}

		public static void Tap(string nameOrText)
		{
			NoDialogOpen();
			var page = CurrentPage ?? throw Missing("No page is shown");
			var named = Find<Element>(nameOrText);
			Action action;
			if (named != null)
			{
				Usable(named, nameOrText);
				action = TapAction(named) ?? throw Missing($"\"{nameOrText}\" ({named.GetType().Name}) can't be tapped");
			}
			else
			{
				var shown = Tree(page, true).ToList();
				var hit = shown.OfType<Button>().FirstOrDefault(b => b.Text == nameOrText)
					?? shown.FirstOrDefault(e => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() && Texts(e).Contains(nameOrText))
					?? shown.OfType<Cell>().FirstOrDefault(c => c is TextCell t ? t.Text == nameOrText : c is SwitchCell s ? s.Text == nameOrText : Texts(c).Contains(nameOrText));
				var tab = shown.OfType<IMultiPage>().SelectMany(m => m.Pages.Select(p => (m, p))).FirstOrDefault(x => x.p.Title == nameOrText);
				if (hit != null) { Usable(hit, nameOrText); action = TapAction(hit); }
				else if (tab.p != null) action = () => tab.m.Current = tab.p;
				else throw Missing($"Nothing named or labelled \"{nameOrText}\" to tap");
			}
			Run(action);
		}

		public static void Type(string name, string text)
		{
			NoDialogOpen();
			// Cells built in code have no x:Name: then the first Entry or Editor after a shown Label whose text starts with name.
			var input = Find<InputView>(name) ?? Tree(CurrentPage, true).SkipWhile(e => !(e is Label l && (l.Text ?? "").StartsWith(name))).OfType<InputView>().FirstOrDefault()
				?? throw Missing($"No Entry or Editor named \"{name}\"");
			Usable(input, name);
			if (input.IsReadOnly) throw Missing($"\"{name}\" is read-only");
			Run(() => { input.Focus(); input.Text = text; input.Unfocus(); });
		}

		public static void Toggle(string nameOrText, bool on)
		{
			NoDialogOpen();
			var page = CurrentPage ?? throw Missing("No page is shown");
			if (Find<Switch>(nameOrText) is Switch sw) { Usable(sw, nameOrText); Run(() => sw.IsToggled = on); return; }
			var cell = Tree(page, true).OfType<SwitchCell>().FirstOrDefault(c => c.Text == nameOrText) ?? throw Missing($"No Switch or SwitchCell \"{nameOrText}\"");
			Usable(cell, nameOrText);
			Run(() => cell.On = on);
		}

		public static void Pick(string listName, string itemText)
		{
			NoDialogOpen();
			var list = Find<ListView>(listName) ?? throw Missing($"No ListView named \"{listName}\"");
			Usable(list, listName);
			int index = list.Cells.ToList().FindIndex(c => CellText(c).Contains(itemText) || (c.BindingContext?.ToString() ?? "").Contains(itemText));
			if (index < 0) throw Missing($"No item \"{itemText}\" in {listName}");
			if (!list.Cells[index].IsEnabled) throw Missing($"Item \"{itemText}\" is disabled");
			Run(() => list.TapRow(index));
		}

		public static void Back()
		{
			NoDialogOpen();
			Run(() =>
			{
				if (global::Android.App.Activity.Current is Platform.Android.FormsAppCompatActivity activity)
					activity.DispatchKeyEvent(new global::Android.Views.KeyEvent(global::Android.Views.KeyEventActions.Down, global::Android.Views.Keycode.Back));
				else
					Application.Current?.MainPage?.SendBackButtonPressed();
			});
		}

		public static void Reset()
		{
			Application.Current = null;
			lock (gate)
			{
				queue.Clear();
				timers.Clear();
				dialogs.Clear();
				context.Dead = true;
				context = new MainContext();
			}
			DependencyService.Reset();
		}
	}
}
