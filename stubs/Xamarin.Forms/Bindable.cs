// Stand-in for Xamarin.Forms (headless): bindable properties, bindings and value conversion.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
	/// <summary>
	/// Only two modes exist here, and TwoWay is member 0; in Xamarin.Forms, Default is 0, and
	/// OneWayToSource and OneTime also exist.
	/// </summary>
	public enum BindingMode { TwoWay, OneWay }

	public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

	public sealed class BindableProperty
	{
		BindableProperty(string name, Type returnType, Type declaringType, object defaultValue, BindingMode mode, BindingPropertyChangedDelegate changed)
		{
			PropertyName = name;
			ReturnType = returnType;
			DeclaringType = declaringType;
			DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null);
			DefaultBindingMode = mode;
			Changed = changed;
		}

		public string PropertyName { get; }
		public Type ReturnType { get; }
		public Type DeclaringType { get; }
		public object DefaultValue { get; }
		public BindingMode DefaultBindingMode { get; }
		internal BindingPropertyChangedDelegate Changed;
		internal Func<BindableObject, object> Creator;

		public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
			BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
			=> new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);

		public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
			BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
			=> Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);

		internal static BindableProperty Make<TOwner, T>(string name, object defaultValue = null, BindingMode mode = BindingMode.OneWay,
			BindingPropertyChangedDelegate changed = null, Func<BindableObject, object> creator = null)
			=> new BindableProperty(name, typeof(T), typeof(TOwner), defaultValue, mode, changed) { Creator = creator };

		public override string ToString() => DeclaringType.Name + "." + PropertyName;
	}

	public abstract class BindableObject : INotifyPropertyChanged
	{
		readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
		readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
		HashSet<BindableProperty> styled;
		object context;
		bool contextSet;

		public event PropertyChangedEventHandler PropertyChanged;

		public object BindingContext
		{
			get => context;
			set { contextSet = true; ChangeContext(value); }
		}

		internal void InheritContext(object value)
		{
			if (!contextSet) ChangeContext(value);
		}

		void ChangeContext(object value)
		{
			if (ReferenceEquals(value, context)) return;
			context = value;
			foreach (var b in bindings.Values.ToList()) b.Apply();
			OnBindingContextChanged();
			OnPropertyChanged(nameof(BindingContext));
		}

		protected virtual void OnBindingContextChanged() { }

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		public object GetValue(BindableProperty property)
		{
			if (values.TryGetValue(property, out var v)) return v;
			if (property.Creator == null) return property.DefaultValue;
			v = values[property] = property.Creator(this);
			(styled ??= new HashSet<BindableProperty>()).Add(property);
			return v;
		}

		public void SetValue(BindableProperty property, object value)
		{
			if (bindings.TryGetValue(property, out var b) && !b.KeepsOnLocalSet) RemoveBinding(property);
			Set(property, value, false);
		}

		internal void SetFromBinding(BindableProperty property, object value) => Set(property, value, false);

		internal void SetStyleValue(BindableProperty property, object value)
		{
			if (values.ContainsKey(property) && (styled == null || !styled.Contains(property))) return;
			Set(property, value, true);
		}

		void Set(BindableProperty property, object value, bool fromStyle)
		{
			if (!Conv.TryConvert(value, property.ReturnType, out var v))
				throw new ArgumentException($"Value {value} is not assignable to {property}");
			if (fromStyle) (styled ??= new HashSet<BindableProperty>()).Add(property);
			else styled?.Remove(property);
			var old = GetValue(property);
			values[property] = v;
			if (Equals(old, v)) return;
			property.Changed?.Invoke(this, old, v);
			OnPropertyChanged(property.PropertyName);
			if (bindings.TryGetValue(property, out var b)) b.WriteBack(v);
		}

		public void SetBinding(BindableProperty targetProperty, Binding binding)
		{
			RemoveBinding(targetProperty);
			var b = bindings[targetProperty] = new BindingExpression(this, targetProperty, binding);
			b.Apply();
		}

		public void RemoveBinding(BindableProperty property)
		{
			if (bindings.Remove(property, out var b)) b.Detach();
		}
	}

	public static class BindableObjectExtensions
	{
		public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path)
			=> self.SetBinding(targetProperty, new Binding(path));
	}

	public sealed class Binding
	{
		public Binding(string path) { Path = path; }

		public string Path { get; set; }
		public object Source { get; set; }
	}

	// One binding applied to one target property: reads the source path, converts, writes back for TwoWay; failures are skipped.
	sealed class BindingExpression
	{
		readonly BindableObject target;
		readonly BindableProperty property;
		readonly Binding binding;
		INotifyPropertyChanged watched;
		bool applying;

		public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
		{
			this.target = target;
			this.property = property;
			this.binding = binding;
		}

		/// <summary>
		/// The mode always comes from the property's default; in Xamarin.Forms, a Binding's own
		/// Mode can override it.
		/// </summary>
		BindingMode Mode => property.DefaultBindingMode;
		object Source => binding.Source ?? target.BindingContext;
		string[] Parts => string.IsNullOrWhiteSpace(binding.Path) || binding.Path.Trim() == "." ? new string[0] : binding.Path.Trim().Split('.');
		public bool KeepsOnLocalSet => Mode == BindingMode.TwoWay;

		public void Apply()
		{
			Detach();
			var source = Source;
			if (source == null) return;
			if (source is INotifyPropertyChanged npc)
			{
				watched = npc;
				npc.PropertyChanged += SourceChanged;
			}
			if (!TryRead(source, out var value)) return;
			if (!Conv.TryConvert(value, property.ReturnType, out value)) return;
			applying = true;
			try { target.SetFromBinding(property, value); }
			finally { applying = false; }
		}

		void SourceChanged(object sender, PropertyChangedEventArgs e)
		{
			var parts = Parts;
			// Only the source object itself is watched, so a change further down a path such as
			// A.B does not reapply the binding; Xamarin.Forms listens at each step of the path.
			if (string.IsNullOrEmpty(e.PropertyName) || parts.Length == 0 || parts[0] == e.PropertyName) Apply();
		}

		public void Detach()
		{
			if (watched != null) watched.PropertyChanged -= SourceChanged;
			watched = null;
		}

		bool TryRead(object source, out object value)
		{
			value = source;
			foreach (var part in Parts)
			{
				// Each path part must be a plain public instance property; indexer steps such as
				// Items[0], which Xamarin.Forms bindings accept, make the read fail here.
				var p = value?.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
				if (p == null || !p.CanRead || p.GetIndexParameters().Length > 0) return false;
				value = p.GetValue(value);
			}
			return true;
		}

		public void WriteBack(object value)
		{
			if (applying || !KeepsOnLocalSet) return;
			var parts = Parts;
			if (parts.Length == 0) return;
			var owner = Source;
			for (int i = 0; i < parts.Length - 1 && owner != null; i++)
				owner = owner.GetType().GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance)?.GetValue(owner);
			var p = owner?.GetType().GetProperty(parts[parts.Length - 1], BindingFlags.Public | BindingFlags.Instance);
			if (p == null || !p.CanWrite || !Conv.TryConvert(value, p.PropertyType, out var v)) return;
			p.SetValue(owner, v);
		}
	}

	// Conversions used by bindings, SetValue and the XAML loader.
	static class Conv
	{
		public static bool TryConvert(object value, Type type, out object result)
		{
			result = value;
			if (type == typeof(object)) return true;
			var t = Nullable.GetUnderlyingType(type) ?? type;
			if (value == null) return !type.IsValueType || t != type;
			if (t.IsInstanceOfType(value)) return true;
			if (value is string s && TryParse(s, t, out result)) return true;
			var implicitOp = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
				.Concat(value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
			if (implicitOp != null) { result = implicitOp.Invoke(null, new[] { value }); return true; }
			try
			{
				if (t.IsEnum) { result = Enum.ToObject(t, value); return true; }
				if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) { result = System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture); return true; }
			}
			catch (Exception) { }
			result = null;
			return false;
		}

		// String forms as XAML writes them: enums, numbers, Thickness, Grid definitions, named statics.
		public static bool TryParse(string s, Type t, out object result)
		{
			result = null;
			s = s.Trim();
			var inv = CultureInfo.InvariantCulture;
			if (t.IsEnum) return Enum.TryParse(t, s, true, out result);
			if (t == typeof(bool)) { if (!bool.TryParse(s, out var b)) return false; result = b; return true; }
			if (t.IsPrimitive)
			{
				try { result = System.Convert.ChangeType(s, t, inv); return true; } catch (Exception) { return false; }
			}
			// Accepts one or four numbers; Xamarin.Forms also accepts two, read as horizontal and
			// vertical.
			if (t == typeof(Thickness))
			{
				var n = s.Split(',').Select(x => double.Parse(x, inv)).ToArray();
				result = n.Length == 1 ? new Thickness(n[0]) : new Thickness(n[0], n[1], n[2], n[3]);
				return true;
			}
			if (t == typeof(RowDefinitionCollection))
			{
				var rows = new RowDefinitionCollection();
				// Only the count is kept: each comma part becomes a RowDefinition with its default
				// height, so "Auto,*,100" gives three default rows; the Xamarin.Forms converter
				// parses each part as a GridLength, and the same applies to columns below.
				foreach (var part in s.Split(',')) rows.Add(new RowDefinition());
				result = rows;
				return true;
			}
			if (t == typeof(ColumnDefinitionCollection))
			{
				var cols = new ColumnDefinitionCollection();
				foreach (var part in s.Split(',')) cols.Add(new ColumnDefinition());
				result = cols;
				return true;
			}
			var named = (MemberInfo)t.GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
				?? t.GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
			if (named is FieldInfo f && f.FieldType == t) { result = f.GetValue(null); return true; }
			if (named is PropertyInfo p && p.PropertyType == t) { result = p.GetValue(null); return true; }
			return false;
		}
	}
}
