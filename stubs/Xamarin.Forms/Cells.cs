// Stand-in for Xamarin.Forms (headless): cells, data templates, ListView (a cell per item) and TableView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Xamarin.Forms
{
	public abstract class Cell : Element
	{
		public static readonly BindableProperty IsEnabledProperty = BindableProperty.Make<Cell, bool>(nameof(IsEnabled), true);
		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public event EventHandler Tapped;
		protected internal virtual void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);
	}

	public class TextCell : Cell
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Make<TextCell, string>(nameof(Text));
		public static readonly BindableProperty DetailProperty = BindableProperty.Make<TextCell, string>(nameof(Detail));

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
	}

	public class SwitchCell : Cell
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Make<SwitchCell, string>(nameof(Text));
		public static readonly BindableProperty OnProperty = BindableProperty.Make<SwitchCell, bool>(nameof(On), mode: BindingMode.TwoWay);

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public bool On { get => (bool)GetValue(OnProperty); set => SetValue(OnProperty, value); }
	}

	[ContentProperty("View")]
	public class ViewCell : Cell
	{
		View view;
		public View View { get => view; set { Adopt(view, value); view = value; } }
		internal override IEnumerable<Element> LogicalChildren => view == null ? Enumerable.Empty<Element>() : new[] { view };
	}

	public class DataTemplate
	{
		readonly Func<object> make;
		readonly Dictionary<BindableProperty, Binding> bindings = new Dictionary<BindableProperty, Binding>();

		public DataTemplate(Type type) { make = () => Activator.CreateInstance(type, true); }
		public DataTemplate(Func<object> loadTemplate) { make = loadTemplate; }

		public void SetBinding(BindableProperty property, Binding binding) => bindings[property] = binding;

		public object CreateContent()
		{
			object content;
			try { content = make(); }
			catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
			if (content is BindableObject b)
			{
				foreach (var kv in bindings) b.SetBinding(kv.Key, kv.Value);
			}
			return content;
		}
	}

	public static class TemplateExtensions
	{
		public static void SetBinding(this DataTemplate self, BindableProperty targetProperty, string path)
			=> self.SetBinding(targetProperty, new Binding(path));
	}

	public class ListView : View
	{
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Make<ListView, IEnumerable>(nameof(ItemsSource),
			changed: (b, o, n) => ((ListView)b).SourceChanged((IEnumerable)o, (IEnumerable)n));
		public static readonly BindableProperty SelectedItemProperty = BindableProperty.Make<ListView, object>(nameof(SelectedItem),
			changed: (b, o, n) => ((ListView)b).ItemSelected?.Invoke(b, new SelectedItemChangedEventArgs(n)));
		public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Make<ListView, Color>(nameof(SeparatorColor), Color.Default);
		public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Make<ListView, bool>(nameof(HasUnevenRows));

		readonly List<Cell> cells = new List<Cell>();
		DataTemplate itemTemplate;

		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
		public Color SeparatorColor { get => (Color)GetValue(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }
		public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
		public DataTemplate ItemTemplate { get => itemTemplate; set { itemTemplate = value; MakeCells(); } }

		public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
		public event EventHandler<ItemTappedEventArgs> ItemTapped;

		internal IReadOnlyList<Cell> Cells => cells;
		internal override IEnumerable<Element> LogicalChildren => cells.ToList();

		/// <summary>
		/// Both are empty here, while Xamarin.Forms sets IsRefreshing to true and to false.
		/// </summary>
		public void BeginRefresh() { }
		public void EndRefresh() { }
		/// <summary>
		/// No scrolling happens, and all three arguments are ignored.
		/// </summary>
		public void ScrollTo(object item, ScrollToPosition position, bool animated) { }

		void SourceChanged(IEnumerable old, IEnumerable now)
		{
			if (old is INotifyCollectionChanged o) o.CollectionChanged -= CollectionChanged;
			if (now is INotifyCollectionChanged n) n.CollectionChanged += CollectionChanged;
			MakeCells();
		}

		void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => MakeCells();

		// One cell per item: the template's bindings are set on the new cell before the item becomes its BindingContext.
		void MakeCells()
		{
			foreach (var c in cells) Adopt(c, null);
			cells.Clear();
			if (ItemsSource == null) return;
			foreach (var item in ItemsSource.Cast<object>().ToList())
			{
				var cell = itemTemplate?.CreateContent() as Cell;
				if (cell == null) cell = new TextCell { Text = item?.ToString() };
				cell.BindingContext = item;
				Adopt(null, cell);
				cells.Add(cell);
			}
		}

		// What a tap on a row does: select it, run the cell's tap, raise ItemTapped.
		internal void TapRow(int index)
		{
			var cell = cells[index];
			SelectedItem = cell.BindingContext;
			cell.OnTapped();
			ItemTapped?.Invoke(this, new ItemTappedEventArgs());
		}
	}

	public class TableSectionBase<T> : Collection<T> where T : class
	{
		public string Title { get; set; }
	}

	public sealed class TableRoot : TableSectionBase<TableSection> { }

	public sealed class TableSection : TableSectionBase<Cell> { }

	[ContentProperty("Root")]
	public class TableView : View
	{
		public TableView() { Root = new TableRoot(); }

		public TableRoot Root { get; set; }
		internal override IEnumerable<Element> LogicalChildren => Root?.SelectMany(s => s).ToList() ?? Enumerable.Empty<Element>();
	}
}
