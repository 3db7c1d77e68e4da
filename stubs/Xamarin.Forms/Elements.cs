// Stand-in for Xamarin.Forms (headless): the element tree, views, layouts and controls (properties and events, no drawing).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ContentPropertyAttribute : Attribute
	{
		public ContentPropertyAttribute(string name) { Name = name; }
		public string Name { get; }
	}

	public class Element : BindableObject
	{
		Element parent;
		internal Dictionary<string, object> NameScope;

		public string StyleId { get; set; }

		public Element Parent
		{
			get => parent;
			set
			{
				if (parent == value) return;
				parent = value;
				if (value != null) InheritContext(value.BindingContext);
			}
		}

		internal virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

		protected override void OnBindingContextChanged()
		{
			foreach (var child in LogicalChildren.ToList()) child?.InheritContext(BindingContext);
			base.OnBindingContextChanged();
		}

		internal void Adopt(Element old, Element child)
		{
			if (old != null && old.Parent == this) old.Parent = null;
			if (child != null) child.Parent = this;
		}
	}

	public static class NameScopeExtensions
	{
		public static T FindByName<T>(this Element element, string name)
		{
			for (var e = element; e != null; e = e.Parent)
				if (e.NameScope != null) return e.NameScope.TryGetValue(name, out var found) ? (T)found : default;
			return default;
		}
	}

	// A child list that parents what is added to it.
	sealed class ElementList<T> : Collection<T> where T : Element
	{
		readonly Element owner;
		internal Action Changed;

		public ElementList(Element owner) { this.owner = owner; }

		protected override void InsertItem(int index, T item) { base.InsertItem(index, item); owner.Adopt(null, item); Changed?.Invoke(); }
		protected override void SetItem(int index, T item) { owner.Adopt(this[index], item); base.SetItem(index, item); Changed?.Invoke(); }
		protected override void RemoveItem(int index) { owner.Adopt(this[index], null); base.RemoveItem(index); Changed?.Invoke(); }
		protected override void ClearItems() { foreach (var e in this) owner.Adopt(e, null); base.ClearItems(); Changed?.Invoke(); }
	}

	public class VisualElement : Element
	{
		public static readonly BindableProperty IsVisibleProperty = BindableProperty.Make<VisualElement, bool>(nameof(IsVisible), true);
		public static readonly BindableProperty IsEnabledProperty = BindableProperty.Make<VisualElement, bool>(nameof(IsEnabled), true);
		public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Make<VisualElement, Color>(nameof(BackgroundColor), Color.Default);
		public static readonly BindableProperty HeightRequestProperty = BindableProperty.Make<VisualElement, double>(nameof(HeightRequest), -1d);
		public static readonly BindableProperty WidthRequestProperty = BindableProperty.Make<VisualElement, double>(nameof(WidthRequest), -1d);
		public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Make<VisualElement, double>(nameof(MinimumHeightRequest), -1d);
		public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Make<VisualElement, double>(nameof(MinimumWidthRequest), -1d);
		public static readonly BindableProperty HeightProperty = BindableProperty.Make<VisualElement, double>(nameof(Height), -1d);
		public static readonly BindableProperty StyleProperty = BindableProperty.Make<VisualElement, Style>(nameof(Style),
			changed: (b, o, n) => ((Style)n)?.ApplyTo(b));

		public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
		public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
		public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
		public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
		public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
		public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
		public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
		public double Height => (double)GetValue(HeightProperty);
		public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

		public bool IsFocused { get; private set; }
		public event EventHandler<FocusEventArgs> Focused;

		/// <summary>
		/// No platform view takes part, so focus is granted at once to any element that is enabled
		/// and visible.
		/// </summary>
		public bool Focus()
		{
			if (!IsEnabled || !IsVisible) return false;
			if (!IsFocused) { IsFocused = true; Focused?.Invoke(this, new FocusEventArgs()); }
			return true;
		}

		/// <summary>
		/// This clears the flag only, whereas Xamarin.Forms also raises an Unfocused event, which
		/// this class does not declare.
		/// </summary>
		public void Unfocus()
		{
			if (!IsFocused) return;
			IsFocused = false;
		}

		/// <summary>
		/// Empty here, so no layout pass follows, unlike Xamarin.Forms.
		/// </summary>
		protected virtual void InvalidateMeasure() { }
	}

	public class View : VisualElement
	{
		public static readonly BindableProperty MarginProperty = BindableProperty.Make<View, Thickness>(nameof(Margin));
		public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Make<View, LayoutOptions>(nameof(HorizontalOptions), LayoutOptions.Fill);
		public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Make<View, LayoutOptions>(nameof(VerticalOptions), LayoutOptions.Fill);

		public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
		public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
		public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
		public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
	}

	public abstract class Layout : View
	{
		public static readonly BindableProperty PaddingProperty = BindableProperty.Make<Layout, Thickness>(nameof(Padding), creator: b => ((Layout)b).DefaultPadding);
		public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
		internal virtual Thickness DefaultPadding => default;
	}

	[ContentProperty("Children")]
	public abstract class Layout<T> : Layout where T : View
	{
		readonly ElementList<T> children;
		protected Layout() { children = new ElementList<T>(this); }
		public IList<T> Children => children;
		internal override IEnumerable<Element> LogicalChildren => children;
	}

	public class StackLayout : Layout<View>
	{
		public static readonly BindableProperty OrientationProperty = BindableProperty.Make<StackLayout, StackOrientation>(nameof(Orientation));
		public static readonly BindableProperty SpacingProperty = BindableProperty.Make<StackLayout, double>(nameof(Spacing), 6d);

		public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
		public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
	}

	public class Grid : Layout<View>
	{
		public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
		public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
		public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
		public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Make<Grid, double>(nameof(ColumnSpacing), 6d);
		public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Make<Grid, RowDefinitionCollection>(nameof(RowDefinitions), creator: _ => new RowDefinitionCollection());
		public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Make<Grid, ColumnDefinitionCollection>(nameof(ColumnDefinitions), creator: _ => new ColumnDefinitionCollection());

		public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
		public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
		public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }
	}

	[ContentProperty("Content")]
	public class ContentView : Layout
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Make<ContentView, View>(nameof(Content),
			changed: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));
		public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		internal override IEnumerable<Element> LogicalChildren => Content == null ? Enumerable.Empty<Element>() : new[] { Content };
	}

	public class Frame : ContentView
	{
		internal override Thickness DefaultPadding => 20;
	}

	[ContentProperty("Content")]
	public class ScrollView : Layout
	{
		public static readonly BindableProperty ContentProperty = BindableProperty.Make<ScrollView, View>(nameof(Content),
			changed: (b, o, n) => ((Element)b).Adopt((Element)o, (Element)n));

		public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
		/// <summary>
		/// Declared but never raised by this class, whereas Xamarin.Forms raises it as the content
		/// scrolls.
		/// </summary>
		public event EventHandler<ScrolledEventArgs> Scrolled;
		internal override IEnumerable<Element> LogicalChildren => Content == null ? Enumerable.Empty<Element>() : new[] { Content };
	}

	public class Label : View
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Make<Label, string>(nameof(Text));
		public static readonly BindableProperty TextColorProperty = BindableProperty.Make<Label, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty FontSizeProperty = BindableProperty.Make<Label, double>(nameof(FontSize), 14d);
		public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Make<Label, TextAlignment>(nameof(HorizontalTextAlignment));
		public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Make<Label, TextAlignment>(nameof(VerticalTextAlignment));
		public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Make<Label, LineBreakMode>(nameof(LineBreakMode), LineBreakMode.WordWrap);

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
		public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
		public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
		public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty); set => SetValue(LineBreakModeProperty, value); }
	}

	public class Button : View
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Make<Button, string>(nameof(Text));
		public static readonly BindableProperty TextColorProperty = BindableProperty.Make<Button, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty ImageSourceProperty = BindableProperty.Make<Button, ImageSource>(nameof(ImageSource));

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
		public FileImageSource Image { get => ImageSource as FileImageSource; set => ImageSource = value; }
		public ButtonContentLayout ContentLayout { get; set; }

		public event EventHandler Clicked;

		public void SendClicked()
		{
			if (!IsEnabled) return;
			Clicked?.Invoke(this, EventArgs.Empty);
		}

		public sealed class ButtonContentLayout
		{
			/// <summary>
			/// Both arguments are dropped, while Xamarin.Forms keeps them as Position and Spacing;
			/// the enum here also lacks the Top, Right and Bottom values of the real one.
			/// </summary>
			public ButtonContentLayout(ImagePosition position, double spacing) { }
			public enum ImagePosition { Left }
		}
	}

	public abstract class InputView : View
	{
		public static readonly BindableProperty TextProperty = BindableProperty.Make<InputView, string>(nameof(Text), mode: BindingMode.TwoWay,
			changed: (b, o, n) => ((InputView)b).TextChanged?.Invoke(b, new TextChangedEventArgs()));
		public static readonly BindableProperty TextColorProperty = BindableProperty.Make<InputView, Color>(nameof(TextColor), Color.Default);
		public static readonly BindableProperty PlaceholderProperty = BindableProperty.Make<InputView, string>(nameof(Placeholder));
		public static readonly BindableProperty KeyboardProperty = BindableProperty.Make<InputView, Keyboard>(nameof(Keyboard), Keyboard.Default);
		public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Make<InputView, bool>(nameof(IsReadOnly));

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
		public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
		public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
		public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

		public event EventHandler<TextChangedEventArgs> TextChanged;
	}

	public class Entry : InputView
	{
		public static readonly BindableProperty IsPasswordProperty = BindableProperty.Make<Entry, bool>(nameof(IsPassword));

		public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
	}

	public class Editor : InputView { }

	public class Switch : View
	{
		public static readonly BindableProperty IsToggledProperty = BindableProperty.Make<Switch, bool>(nameof(IsToggled), mode: BindingMode.TwoWay,
			changed: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
		public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
		public event EventHandler<ToggledEventArgs> Toggled;
	}

	public class Image : View
	{
		public static readonly BindableProperty SourceProperty = BindableProperty.Make<Image, ImageSource>(nameof(Source));

		public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
	}

	public class BoxView : View { }
}
