// Stand-in for Xamarin.Forms (headless): application, pages, navigation stack, tabs, dialogs, resources and styles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Headless;

namespace Xamarin.Forms
{
	public class Application : Element
	{
		Page mainPage;
		ResourceDictionary resources;
		internal bool Started;

		public Application() { Current = this; }

		public static Application Current { get; set; }

		public Page MainPage
		{
			get => mainPage;
			set
			{
				var old = mainPage;
				if (old == value) return;
				mainPage = value;
				Adopt(old, value);
				if (!Started) return;
				old?.SendDisappearing();
				value?.SendAppearing();
			}
		}

		public ResourceDictionary Resources { get => resources ??= new ResourceDictionary(); set => resources = value; }
		internal override IEnumerable<Element> LogicalChildren => mainPage == null ? Enumerable.Empty<Element>() : new[] { mainPage };

		internal void Start()
		{
			if (Started) return;
			Started = true;
			mainPage?.SendAppearing();
		}
	}

	public sealed class ResourceDictionary : Dictionary<string, object> { }

	public sealed class Style
	{
		/// <summary>
		/// The target type is dropped, while Xamarin.Forms keeps it as TargetType.
		/// </summary>
		public Style(Type targetType) { }

		public IList<Setter> Setters { get; } = new List<Setter>();

		internal void ApplyTo(BindableObject target)
		{
			foreach (var s in Setters) target.SetStyleValue(s.Property, s.Value);
		}
	}

	public sealed class Setter
	{
		public BindableProperty Property { get; set; }
		public object Value { get; set; }
	}

	public interface INavigation
	{
		IReadOnlyList<Page> NavigationStack { get; }
		Task PushAsync(Page page);
		Task<Page> PopAsync();
		Task PopToRootAsync();
		void RemovePage(Page page);
	}

	// A page's Navigation: forwards to the NavigationPage that holds it, as on Android.
	sealed class PageNavigation : INavigation
	{
		readonly Page page;
		NavigationPage host;
		public PageNavigation(Page page) { this.page = page; }

		// Like Xamarin.Forms' navigation proxy, a page keeps its navigation once shown in a NavigationPage, even after it is removed.
		NavigationPage Host
		{
			get
			{
				for (Element e = page; e != null; e = e.Parent)
					if (e is NavigationPage n) return host = n;
				if (host != null) return host;
				throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
			}
		}

		public IReadOnlyList<Page> NavigationStack
		{
			get
			{
				for (Element e = page; e != null; e = e.Parent)
					if (e is NavigationPage n) return n.Stack.ToList();
				return new List<Page>();
			}
		}

		public Task PushAsync(Page page) => Host.Push(page);
		public Task<Page> PopAsync() => Host.Pop();
		public Task PopToRootAsync() => Host.PopToRoot();
		public void RemovePage(Page page) => Host.Remove(page);
	}

	public class Page : VisualElement
	{
		public static readonly BindableProperty TitleProperty = BindableProperty.Make<Page, string>(nameof(Title));

		INavigation navigation;
		internal bool HasAppeared;

		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public INavigation Navigation => navigation ??= new PageNavigation(this);

		/// <summary>
		/// Only Disappearing is offered, so nothing can be notified when SendAppearing runs,
		/// whereas Xamarin.Forms pages also raise an Appearing event.
		/// </summary>
		public event EventHandler Disappearing;

		protected virtual void OnAppearing() { }
		protected virtual void OnDisappearing() { }
		protected virtual bool OnBackButtonPressed() => false;
		public bool SendBackButtonPressed() => OnBackButtonPressed();

		internal virtual Page Shown => null;
		internal string Headline => (GetType().Name + (string.IsNullOrEmpty(Title) ? "" : ": " + Title)) + (this is IMultiPage m && m.Current != null ? $" [{m.Current.Title}]" : "");

		internal void SendAppearing()
		{
			if (HasAppeared) return;
			HasAppeared = true;
			if (!(this is NavigationPage) && !(Parent is IMultiPage)) Driver.Print("page", Headline);
			OnAppearing();
			Shown?.SendAppearing();
		}

		internal void SendDisappearing()
		{
			if (!HasAppeared) return;
			Shown?.SendDisappearing();
			HasAppeared = false;
			OnDisappearing();
			Disappearing?.Invoke(this, EventArgs.Empty);
		}

		public Task DisplayAlert(string title, string message, string cancel)
			=> Driver.Open(new Dialog { Kind = "alert", Title = title, Message = message, Buttons = { cancel }, Cancel = cancel });

		public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
			=> Driver.Open(new Dialog { Kind = "alert", Title = title, Message = message, Buttons = { accept, cancel }, Cancel = cancel })
				.ContinueWith(t => t.Result == accept, TaskContinuationOptions.ExecuteSynchronously);

		public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
		{
			var d = new Dialog { Kind = "actionsheet", Title = title, Cancel = cancel };
			d.Buttons.AddRange((buttons ?? new string[0]).Where(b => b != null));
			if (!string.IsNullOrEmpty(destruction)) d.Buttons.Add(destruction);
			if (cancel != null) d.Buttons.Add(cancel);
			return Driver.Open(d);
		}
	}

	[ContentProperty("Content")]
	public class ContentPage : Page
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Make<ContentPage, View>(nameof(Content),
			changed: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));
		public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		internal override IEnumerable<Element> LogicalChildren => Content == null ? Enumerable.Empty<Element>() : new[] { Content };
	}

	public class NavigationPage : Page
	{
		readonly List<Page> stack = new List<Page>();

		public NavigationPage(Page root) { stack.Add(root); Adopt(null, root); }

		public Page CurrentPage => stack.LastOrDefault();
		internal IReadOnlyList<Page> Stack => stack;
		internal override Page Shown => CurrentPage;
		internal override IEnumerable<Element> LogicalChildren => stack.ToList();

		internal Task Push(Page page)
		{
			if (page == null || stack.Contains(page)) throw new InvalidOperationException("The page is null or already in the navigation stack.");
			if (HasAppeared) CurrentPage?.SendDisappearing();
			stack.Add(page);
			Adopt(null, page);
			if (HasAppeared) page.SendAppearing();
			return Task.CompletedTask;
		}

		internal Task<Page> Pop()
		{
			if (stack.Count < 2) return Task.FromResult<Page>(null);
			var top = CurrentPage;
			top.SendDisappearing();
			stack.Remove(top);
			Adopt(top, null);
			if (HasAppeared) CurrentPage.SendAppearing();
			return Task.FromResult(top);
		}

		internal Task PopToRoot()
		{
			if (stack.Count < 2) return Task.CompletedTask;
			CurrentPage.SendDisappearing();
			foreach (var p in stack.Skip(1).ToList()) { stack.Remove(p); Adopt(p, null); }
			if (HasAppeared) CurrentPage.SendAppearing();
			return Task.CompletedTask;
		}

		internal void Remove(Page page)
		{
			if (!stack.Contains(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page");
			if (page == CurrentPage) { Pop(); return; }
			stack.Remove(page);
			Adopt(page, null);
		}

		protected override bool OnBackButtonPressed()
		{
			if (CurrentPage?.SendBackButtonPressed() == true) return true;
			if (stack.Count < 2) return false;
			Pop();
			return true;
		}
	}

	interface IMultiPage
	{
		Page Current { get; set; }
		IEnumerable<Page> Pages { get; }
	}

	[ContentProperty("Children")]
	public abstract class MultiPage<T> : Page, IMultiPage where T : Page
	{
		readonly ElementList<T> children;
		T current;

		protected MultiPage()
		{
			children = new ElementList<T>(this);
			children.Changed = () => { if (current == null || !children.Contains(current)) CurrentPage = children.FirstOrDefault(); };
		}

		public IList<T> Children => children;

		public T CurrentPage
		{
			get => current;
			set
			{
				if (value == current) return;
				var old = current;
				current = value;
				if (HasAppeared)
				{
					old?.SendDisappearing();
					Driver.Print("page", Headline);
					value?.SendAppearing();
				}
				OnPropertyChanged(nameof(CurrentPage));
			}
		}

		public object SelectedItem { get => current; set { if (value is T page) CurrentPage = page; } }

		protected override bool OnBackButtonPressed() => current?.SendBackButtonPressed() ?? false;
		internal override Page Shown => current;
		internal override IEnumerable<Element> LogicalChildren => children;
		Page IMultiPage.Current { get => current; set => CurrentPage = (T)value; }
		IEnumerable<Page> IMultiPage.Pages => children;
	}

	public class TabbedPage : MultiPage<Page>
	{
		public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Make<TabbedPage, Color>(nameof(BarBackgroundColor), Color.Default);
		public static readonly BindableProperty BarTextColorProperty = BindableProperty.Make<TabbedPage, Color>(nameof(BarTextColor), Color.Default);

		public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
		public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
	}

	public class CarouselPage : MultiPage<ContentPage> { }
}
