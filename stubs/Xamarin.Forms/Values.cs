// Stand-in for Xamarin.Forms (headless): value types, enums, image sources, event args, commands and gestures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Input;

namespace Xamarin.Forms
{
	public enum StackOrientation { Vertical, Horizontal }
	public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }
	public enum TextAlignment { Start, Center, End }
	public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
	[Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
	public enum ScrollToPosition { MakeVisible, Start, Center, End }
	public enum LayoutAlignment { Start, Center, End, Fill }
	public enum GridUnitType { Absolute, Star, Auto }
	public enum Aspect { AspectFit, AspectFill, Fill }
	public enum DependencyFetchTarget { GlobalInstance, NewInstance }

	public struct Color : IEquatable<Color>
	{
		public Color(double r, double g, double b, double a) { R = r; G = g; B = b; A = a; }
		public Color(double r, double g, double b) : this(r, g, b, 1) { }

		public double R { get; }
		public double G { get; }
		public double B { get; }
		public double A { get; }
		public bool IsDefault => A < 0;

		public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);
		public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);

		public static Color FromHex(string hex)
		{
			var h = hex.TrimStart('#');
			if (h.Length == 3 || h.Length == 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => new string(c, 2)));
			uint v = uint.Parse(h, NumberStyles.HexNumber);
			if (h.Length == 6) v |= 0xFF000000;
			return FromRgba((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255, (int)(v >> 24) & 255);
		}

		public string ToHex() => IsDefault ? "Default" : $"#{(int)(A * 255):X2}{(int)(R * 255):X2}{(int)(G * 255):X2}{(int)(B * 255):X2}";
		public override string ToString() => ToHex();
		public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => HashCode.Combine(R, G, B, A);
		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);

		public static readonly Color Default = new Color(-1, -1, -1, -1);
		public static readonly Color Transparent = new Color(1, 1, 1, 0);
		public static readonly Color Black = FromHex("#000000");
		public static readonly Color White = FromHex("#FFFFFF");
		public static readonly Color Red = FromHex("#FF0000");
		public static readonly Color Green = FromHex("#008000");
		public static readonly Color Blue = FromHex("#0000FF");
		public static readonly Color Yellow = FromHex("#FFFF00");
		public static readonly Color Orange = FromHex("#FFA500");
		public static readonly Color Gray = FromHex("#808080");
		public static readonly Color DarkGray = FromHex("#A9A9A9");
		public static readonly Color LightGray = FromHex("#D3D3D3");
		public static readonly Color Silver = FromHex("#C0C0C0");
	}

	public struct Thickness : IEquatable<Thickness>
	{
		public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
		public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
		public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

		public double Left { get; set; }
		public double Top { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }
		public double HorizontalThickness => Left + Right;
		public double VerticalThickness => Top + Bottom;

		public static implicit operator Thickness(double uniform) => new Thickness(uniform);
		public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
		public override bool Equals(object obj) => obj is Thickness t && Equals(t);
		public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
		public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);
		public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);
		public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
	}

	public struct LayoutOptions
	{
		public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }

		public LayoutAlignment Alignment { get; set; }
		public bool Expands { get; set; }

		public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
		public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
		public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
		public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
		public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
		public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
		public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
		public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
	}

	public struct GridLength
	{
		public GridLength(double value) : this(value, GridUnitType.Absolute) { }
		public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }

		public double Value { get; }
		public GridUnitType GridUnitType { get; }
		public bool IsAbsolute => GridUnitType == GridUnitType.Absolute;
		public bool IsStar => GridUnitType == GridUnitType.Star;
		public bool IsAuto => GridUnitType == GridUnitType.Auto;

		public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
		public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
		public static implicit operator GridLength(double absolute) => new GridLength(absolute);

		internal static GridLength Parse(string s)
		{
			s = s.Trim();
			if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return Auto;
			if (s.EndsWith("*")) return new GridLength(s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
			return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
		}

		public override string ToString() => IsAuto ? "Auto" : IsStar ? Value + "*" : Value.ToString(CultureInfo.InvariantCulture);
	}

	public sealed class RowDefinition : BindableObject
	{
		public static readonly BindableProperty HeightProperty = BindableProperty.Make<RowDefinition, GridLength>(nameof(Height), GridLength.Star);
		public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
	}

	public sealed class ColumnDefinition : BindableObject
	{
		public static readonly BindableProperty WidthProperty = BindableProperty.Make<ColumnDefinition, GridLength>(nameof(Width), GridLength.Star);
		public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
	}

	public sealed class RowDefinitionCollection : List<RowDefinition> { }
	public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

	public class Keyboard
	{
		readonly string name;
		Keyboard(string name) { this.name = name; }
		public override string ToString() => name;

		public static Keyboard Default { get; } = new Keyboard(nameof(Default));
		public static Keyboard Plain { get; } = new Keyboard(nameof(Plain));
		public static Keyboard Text { get; } = new Keyboard(nameof(Text));
		public static Keyboard Chat { get; } = new Keyboard(nameof(Chat));
		public static Keyboard Numeric { get; } = new Keyboard(nameof(Numeric));
		public static Keyboard Email { get; } = new Keyboard(nameof(Email));
		public static Keyboard Telephone { get; } = new Keyboard(nameof(Telephone));
		public static Keyboard Url { get; } = new Keyboard(nameof(Url));
	}

	public abstract class ImageSource
	{
		public static ImageSource FromFile(string file) => new FileImageSource { File = file };
		public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = stream, Name = "stream" };

		public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
		{
			sourceAssembly ??= Assembly.GetCallingAssembly();
			return new StreamImageSource { Name = resource, Stream = () => sourceAssembly.GetManifestResourceStream(resource) };
		}

		public static implicit operator ImageSource(string file) => FromFile(file);
	}

	public sealed class FileImageSource : ImageSource
	{
		public string File { get; set; }
		public static implicit operator FileImageSource(string file) => new FileImageSource { File = file };
		public override string ToString() => File;
	}

	public sealed class StreamImageSource : ImageSource
	{
		public Func<Stream> Stream { get; set; }
		internal string Name;
		public override string ToString() => Name;
	}

	public class FocusEventArgs : EventArgs
	{
		public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
		public VisualElement VisualElement { get; }
		public bool IsFocused { get; }
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
		public string OldTextValue { get; }
		public string NewTextValue { get; }
	}

	public class ToggledEventArgs : EventArgs
	{
		public ToggledEventArgs(bool value) { Value = value; }
		public bool Value { get; }
	}

	public class ScrolledEventArgs : EventArgs
	{
		public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
		public double ScrollX { get; }
		public double ScrollY { get; }
	}

	public class SelectedItemChangedEventArgs : EventArgs
	{
		public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
		public object SelectedItem { get; }
		public int SelectedItemIndex { get; }
	}

	public class ItemTappedEventArgs : EventArgs
	{
		public ItemTappedEventArgs(object group, object item, int itemIndex) { Group = group; Item = item; ItemIndex = itemIndex; }
		public object Group { get; }
		public object Item { get; }
		public int ItemIndex { get; }
	}

	public class TappedEventArgs : EventArgs
	{
		public TappedEventArgs(object parameter) { Parameter = parameter; }
		public object Parameter { get; }
	}

	public class Command : ICommand
	{
		readonly Action<object> execute;
		readonly Func<object, bool> canExecute;

		public Command(Action<object> execute, Func<object, bool> canExecute = null) { this.execute = execute ?? throw new ArgumentNullException(nameof(execute)); this.canExecute = canExecute; }
		public Command(Action execute, Func<bool> canExecute = null) : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

		public event EventHandler CanExecuteChanged;
		public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;
		public void Execute(object parameter) => execute(parameter);
		public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}

	public interface IGestureRecognizer { }

	public class GestureRecognizer : Element, IGestureRecognizer { }

	public sealed class TapGestureRecognizer : GestureRecognizer
	{
		public static readonly BindableProperty CommandProperty = BindableProperty.Make<TapGestureRecognizer, ICommand>(nameof(Command));
		public static readonly BindableProperty CommandParameterProperty = BindableProperty.Make<TapGestureRecognizer, object>(nameof(CommandParameter));

		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public int NumberOfTapsRequired { get; set; } = 1;
		public event EventHandler Tapped;

		internal void SendTapped(View sender)
		{
			if (Command?.CanExecute(CommandParameter) ?? false) Command.Execute(CommandParameter);
			Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
		}
	}
}
