// Stand-in for Xamarin.Forms (headless): value types, enums, image sources, event args, commands and gestures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Input;

namespace Xamarin.Forms
{
	public enum StackOrientation { Vertical, Horizontal }
	public enum TextAlignment { Start, Center, End }
	public enum LineBreakMode { WordWrap }
	public enum ScrollToPosition { MakeVisible }
	public enum LayoutAlignment { Start, Center, End, Fill }
	public enum DependencyFetchTarget { GlobalInstance, NewInstance }

	public struct Color : IEquatable<Color>
	{
		public Color(double r, double g, double b, double a) { R = r; G = g; B = b; A = a; }

		public double R { get; }
		public double G { get; }
		public double B { get; }
		public double A { get; }

		public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);

		/// <summary>
		/// Only six- and eight-digit hex, with or without the #, gives the colour written;
		/// Xamarin.Forms also reads three- and four-digit shorthand.
		/// </summary>
		public static Color FromHex(string hex)
		{
			var h = hex.TrimStart('#');
			uint v = uint.Parse(h, NumberStyles.HexNumber);
			if (h.Length == 6) v |= 0xFF000000;
			return FromRgba((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255, (int)(v >> 24) & 255);
		}

		public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => HashCode.Combine(R, G, B, A);

		public static readonly Color Default = new Color(-1, -1, -1, -1);
		public static readonly Color Transparent = new Color(1, 1, 1, 0);
		public static readonly Color Black = FromHex("#000000");
		public static readonly Color White = FromHex("#FFFFFF");
		public static readonly Color Red = FromHex("#FF0000");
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

		public static implicit operator Thickness(double uniform) => new Thickness(uniform);
		public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
		public override bool Equals(object obj) => obj is Thickness t && Equals(t);
		public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
	}

	public struct LayoutOptions
	{
		public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }

		public LayoutAlignment Alignment { get; set; }
		public bool Expands { get; set; }

		public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
		public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
		public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
		public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
		public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
		public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
	}

	/// <summary>
	/// No Height or Width here, unlike Xamarin.Forms' RowDefinition and ColumnDefinition.
	/// </summary>
	public sealed class RowDefinition : BindableObject { }
	public sealed class ColumnDefinition : BindableObject { }

	public sealed class RowDefinitionCollection : List<RowDefinition> { }
	public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

	public class Keyboard
	{
		Keyboard() { }

		public static Keyboard Default { get; } = new Keyboard();
		public static Keyboard Numeric { get; } = new Keyboard();
	}

	public abstract class ImageSource
	{
		public static ImageSource FromFile(string file) => new FileImageSource { File = file };
		/// <summary>
		/// The stream factory is never called or kept, only a fixed name, unlike Xamarin.Forms,
		/// which keeps the factory to load the image from.
		/// </summary>
		public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Name = "stream" };
		public static ImageSource FromResource(string resource) => new StreamImageSource { Name = resource };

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
		internal string Name;
		public override string ToString() => Name;
	}

	public class FocusEventArgs : EventArgs { }

	/// <summary>
	/// None of the data Xamarin.Forms puts in these event args is carried, such as the old and new
	/// text of TextChangedEventArgs.
	/// </summary>
	public class TextChangedEventArgs : EventArgs { }

	public class ToggledEventArgs : EventArgs
	{
		public ToggledEventArgs(bool value) { Value = value; }
		public bool Value { get; }
	}

	public class ScrolledEventArgs : EventArgs { }

	public class SelectedItemChangedEventArgs : EventArgs
	{
		public SelectedItemChangedEventArgs(object selectedItem) { SelectedItem = selectedItem; }
		public object SelectedItem { get; }
	}

	public class ItemTappedEventArgs : EventArgs { }

	public class Command : ICommand
	{
		readonly Action<object> execute;

		public Command(Action<object> execute) { this.execute = execute ?? throw new ArgumentNullException(nameof(execute)); }

		public event EventHandler CanExecuteChanged;
		public bool CanExecute(object parameter) => true;
		public void Execute(object parameter) => execute(parameter);
	}

	public interface IGestureRecognizer { }

	public class GestureRecognizer : Element, IGestureRecognizer { }

	public sealed class TapGestureRecognizer : GestureRecognizer
	{
		public static readonly BindableProperty CommandProperty = BindableProperty.Make<TapGestureRecognizer, ICommand>(nameof(Command));

		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

		internal void SendTapped(View sender)
		{
			// Only the command runs, with a null parameter; Xamarin.Forms passes CommandParameter
			// and also raises Tapped.
			if (Command?.CanExecute(null) ?? false) Command.Execute(null);
		}
	}
}
