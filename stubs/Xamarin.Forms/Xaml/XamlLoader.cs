// Stand-in for Xamarin.Forms.Xaml (headless): builds a page's tree at run time from the .xaml embedded by build/Xamarin.Forms.targets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
	[Flags]
	public enum XamlCompilationOptions { Compile = 2 }

	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
	public sealed class XamlCompilationAttribute : Attribute
	{
		/// <summary>
		/// The option is discarded, so XAML is parsed at run time whatever it says; Xamarin.Forms
		/// keeps it in a XamlCompilationOptions property.
		/// </summary>
		public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { }
	}

	public class XamlParseException : Exception
	{
		public XamlParseException(string message, IXmlLineInfo where = null)
			: base(where != null && where.HasLineInfo() ? $"Position {where.LineNumber}:{where.LinePosition}. {message}" : message) { }
	}

	public static class Extensions
	{
		public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : BindableObject
		{
			var asm = callingType.Assembly;
			var names = asm.GetManifestResourceNames();
			var name = names.FirstOrDefault(n => n == callingType.FullName + ".xaml")
				?? throw new XamlParseException($"No embedded XAML resource for {callingType.FullName}.");
			using (var stream = asm.GetManifestResourceStream(name))
				new XamlBuilder(asm, view).Load(XDocument.Load(stream, LoadOptions.SetLineInfo).Root);
			return view;
		}
	}

	// One name scope's worth of loading: the file's root, or one instance of a DataTemplate's content.
	sealed class XamlBuilder
	{
		const string FormsNs = "http://xamarin.com/schemas/2014/forms";
		static readonly string[] XNs = { "http://schemas.microsoft.com/winfx/2009/xaml" };

		readonly Assembly local;
		readonly object root;
		readonly Dictionary<string, object> names = new Dictionary<string, object>();
		readonly List<Action> deferred = new List<Action>();

		public XamlBuilder(Assembly local, object root)
		{
			this.local = local;
			this.root = root;
		}

		public void Load(XElement e)
		{
			Fill(root, e);
			Finish(root);
		}

		object BuildTemplate(XElement e)
		{
			var o = Create(e);
			Finish(o);
			return o;
		}

		void Finish(object top)
		{
			if (top is Element el) el.NameScope = names;
			foreach (var a in deferred) a();
		}

		static bool IsX(XNamespace ns) => XNs.Contains(ns.NamespaceName);

		object Create(XElement e)
		{
			var type = ResolveType(e.Name, e);
			if (type == typeof(DataTemplate))
			{
				var content = e.Elements().FirstOrDefault() ?? throw new XamlParseException("DataTemplate has no content", e);
				return new DataTemplate(() => new XamlBuilder(local, root).BuildTemplate(content));
			}
			object o;
			try { o = Activator.CreateInstance(type, true); }
			catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
			catch (MissingMethodException) { throw new XamlParseException($"{type.Name} has no parameterless constructor", e); }
			Fill(o, e);
			return o;
		}

		void Fill(object o, XElement e)
		{
			foreach (var a in e.Attributes())
			{
				if (a.IsNamespaceDeclaration) continue;
				if (IsX(a.Name.Namespace))
				{
					if (a.Name.LocalName != "Name") continue;
					names[a.Value] = o;
					if (o is Element el && el.StyleId == null) el.StyleId = a.Value;
				}
				else if (a.Name.Namespace == XNamespace.None) SetAttribute(o, a.Name.LocalName, a.Value, e);
			}
			foreach (var node in e.Nodes())
			{
				if (!(node is XElement c)) continue;
				if (c.Name.LocalName.Contains('.'))
				{
					var prop = c.Name.LocalName.Substring(c.Name.LocalName.LastIndexOf('.') + 1);
					var pi = Property(o.GetType(), prop) ?? throw new XamlParseException($"No property {prop} on {o.GetType().Name}", c);
					foreach (var child in c.Elements()) Put(o, pi, Create(child), child);
				}
				else
				{
					var child = Create(c);
					var cp = ContentProperty(o.GetType());
					if (cp != null) Put(o, Property(o.GetType(), cp), child, c);
					else throw new XamlParseException($"{o.GetType().Name} can't hold {child.GetType().Name}", c);
				}
			}
		}

		static string ContentProperty(Type t) => t.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;

		// The most derived public instance property of that name (Dropdown hides IsEnabled, for one).
		static PropertyInfo Property(Type t, string name)
		{
			for (; t != null; t = t.BaseType)
			{
				var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (p != null) return p;
			}
			return null;
		}

		static BindableProperty Bindable(Type t, string name)
			=> t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;

		void Put(object o, PropertyInfo pi, object child, IXmlLineInfo where)
		{
			var bp = o is BindableObject ? Bindable(o.GetType(), pi.Name) : null;
			if (pi.PropertyType.IsInstanceOfType(child) && (bp != null || pi.CanWrite))
			{
				if (bp != null) ((BindableObject)o).SetValue(bp, child);
				else pi.SetValue(o, child);
			}
			else if (!TryAdd(pi.GetValue(o), child))
				throw new XamlParseException($"{pi.Name} of {o.GetType().Name} can't take {child.GetType().Name}", where);
		}

		static bool TryAdd(object collection, object item)
		{
			var add = collection?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(item));
			add?.Invoke(collection, new[] { item });
			return add != null;
		}

		void SetAttribute(object o, string name, string value, XElement e)
		{
			var type = o.GetType();
			BindableProperty bp;
			if (name.Contains('.'))
			{
				var dot = name.LastIndexOf('.');
				var owner = ResolveType(e.GetDefaultNamespace() + name.Substring(0, dot), e);
				bp = Bindable(owner, name.Substring(dot + 1)) ?? throw new XamlParseException($"No attached property {name}", e);
				Assign(o, bp, value, e);
				return;
			}
			// Only a bindable property, a public static field named after the attribute plus
			// Property, can be set from an attribute, so a plain CLR property throws here;
			// Xamarin.Forms also sets ordinary writable properties from attributes.
			bp = o is BindableObject ? Bindable(type, name) : null;
			if (bp == null) throw new XamlParseException($"No property {name} on {type.Name}", e);
			Assign(o, bp, value, e);
		}

		void Assign(object o, BindableProperty bp, string value, XElement e)
		{
			void Apply()
			{
				var v = Value(value, bp.ReturnType, e);
				if (v is Binding binding)
				{
					((BindableObject)o).SetBinding(bp, binding);
				}
				else
				{
					try { ((BindableObject)o).SetValue(bp, v); }
					catch (ArgumentException ex) { throw new XamlParseException(ex.Message, e); }
				}
			}
			if (value.Contains("x:Reference")) deferred.Add(Apply);
			else Apply();
		}

		object Value(string text, Type type, XElement e)
		{
			if (text.StartsWith("{")) return Markup(text, type, e);
			if (!Conv.TryConvert(text, type, out var v)) throw new XamlParseException($"Cannot convert \"{text}\" to {type.Name}", e);
			return v;
		}

		// {StaticResource k}, {x:Static p:T.F}, {x:Reference n}, {Binding Path}, {Binding Source=…, Path=…}
		object Markup(string text, Type type, XElement e)
		{
			var body = text.Trim().Substring(1, text.Trim().Length - 2).Trim();
			int sp = body.IndexOfAny(new[] { ' ', ',' });
			var name = sp < 0 ? body : body.Substring(0, sp);
			var args = SplitArgs(sp < 0 ? "" : body.Substring(sp + 1));
			var first = args.FirstOrDefault(a => !a.named).value;
			string Arg(string key) => args.FirstOrDefault(a => a.named && a.key == key).value;
			var prefix = name.Contains(':') ? name.Substring(0, name.IndexOf(':')) : null;
			var local = prefix == null ? name : name.Substring(prefix.Length + 1);
			if (prefix != null && !IsX(e.GetNamespaceOfPrefix(prefix) ?? XNamespace.None)) throw new XamlParseException($"Unknown markup {name}", e);
			switch (local)
			{
				case "StaticResource":
					var key = first;
					// Only Application.Current.Resources is searched, so a key defined only in a
					// page's or element's resources fails here; Xamarin.Forms looks through the
					// element and its ancestors before the application.
					if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue)) return appValue;
					throw new XamlParseException($"StaticResource not found for key {key}", e);
				case "Static":
					var member = first;
					var dot = member.LastIndexOf('.');
					var owner = ResolveTypeName(member.Substring(0, dot), e);
					var m = member.Substring(dot + 1);
					// Only public static fields are found, enum members among them; Xamarin.Forms'
					// x:Static also resolves static properties, which throw here.
					var f = owner.GetField(m, BindingFlags.Public | BindingFlags.Static) ?? throw new XamlParseException($"No static member {member}", e);
					return f.GetValue(null);
				case "Reference":
					var n = first;
					return names.TryGetValue(n, out var r) ? r : throw new XamlParseException($"No element named {n} for x:Reference", e);
				case "Binding":
					// Only Path and Source are read; named parts such as Mode, Converter or
					// StringFormat are dropped without error, while Xamarin.Forms applies them.
					var b = new Binding(first ?? Arg("Path"));
					var source = Arg("Source");
					if (source != null) b.Source = Markup(source, typeof(object), e);
					return b;
				// Any other extension, such as DynamicResource, x:Type or a user-defined markup
				// extension, throws here, whereas Xamarin.Forms resolves them.
				default:
					throw new XamlParseException($"Unknown markup extension {name}", e);
			}
		}

		static List<(bool named, string key, string value)> SplitArgs(string s)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '{') depth++;
				else if (s[i] == '}') depth--;
				else if (s[i] == ',' && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
			}
			parts.Add(s.Substring(start));
			var result = new List<(bool, string, string)>();
			foreach (var raw in parts.Select(x => x.Trim()).Where(x => x.Length > 0))
			{
				int eq = raw.IndexOf('=');
				bool named = eq > 0 && (raw.IndexOf('{') < 0 || eq < raw.IndexOf('{'));
				var value = (named ? raw.Substring(eq + 1) : raw).Trim().Trim('\'');
				result.Add((named, named ? raw.Substring(0, eq).Trim() : null, value));
			}
			return result;
		}

		Type ResolveTypeName(string name, XElement e)
		{
			int colon = name.IndexOf(':');
			var ns = e.GetNamespaceOfPrefix(name.Substring(0, colon)) ?? throw new XamlParseException($"Unknown xmlns prefix in {name}", e);
			return ResolveType(ns + name.Substring(colon + 1), e);
		}

		Type ResolveType(XName name, IXmlLineInfo where)
		{
			var ns = name.NamespaceName;
			Type t = null;
			if (ns == FormsNs) t = typeof(Element).Assembly.GetType("Xamarin.Forms." + name.LocalName);
			else if (ns.StartsWith("clr-namespace:"))
			{
				var parts = ns.Substring("clr-namespace:".Length).Split(';');
				var asmName = parts.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("assembly="))?.Substring("assembly=".Length);
				var asm = asmName == null ? local
					: AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName);
				t = asm.GetType(parts[0].Trim() + "." + name.LocalName);
			}
			return t ?? throw new XamlParseException($"Type {name.LocalName} not found in xmlns {ns}", where);
		}
	}
}
