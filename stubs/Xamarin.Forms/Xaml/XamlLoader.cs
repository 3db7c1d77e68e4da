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
	public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
	public sealed class XamlCompilationAttribute : Attribute
	{
		public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
		public XamlCompilationOptions XamlCompilationOptions { get; set; }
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
				?? names.FirstOrDefault(n => n.EndsWith("." + callingType.Name + ".xaml") || n == callingType.Name + ".xaml")
				?? throw new XamlParseException($"No embedded XAML resource for {callingType.FullName}.");
			using (var stream = asm.GetManifestResourceStream(name))
				new XamlBuilder(asm, view).Load(XDocument.Load(stream, LoadOptions.SetLineInfo).Root);
			return view;
		}

		public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml) where TXaml : BindableObject
		{
			new XamlBuilder(Assembly.GetCallingAssembly(), view).Load(XDocument.Parse(xaml, LoadOptions.SetLineInfo).Root);
			return view;
		}
	}

	// One name scope's worth of loading: the file's root, or one instance of a DataTemplate's content.
	sealed class XamlBuilder
	{
		const string FormsNs = "http://xamarin.com/schemas/2014/forms";
		static readonly string[] XNs = { "http://schemas.microsoft.com/winfx/2009/xaml", "http://schemas.microsoft.com/winfx/2006/xaml" };

		readonly Assembly local;
		readonly object root;
		readonly Dictionary<string, object> names = new Dictionary<string, object>();
		readonly List<Action> deferred = new List<Action>();
		readonly List<object> ancestors = new List<object>();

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
			ancestors.Add(o);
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
				if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
					SetAttribute(o, ContentProperty(o.GetType()) ?? throw new XamlParseException($"{o.GetType().Name} takes no text", e), text.Value.Trim(), e);
				if (!(node is XElement c)) continue;
				if (c.Name.LocalName.Contains('.'))
				{
					var prop = c.Name.LocalName.Substring(c.Name.LocalName.LastIndexOf('.') + 1);
					var pi = Property(o.GetType(), prop) ?? throw new XamlParseException($"No property {prop} on {o.GetType().Name}", c);
					foreach (var child in c.Elements()) Put(o, pi, Create(child), Key(child), child);
				}
				else
				{
					var child = Create(c);
					if (o is ResourceDictionary rd) { rd[Key(c) ?? (child as Style)?.TargetType.FullName] = child; continue; }
					var cp = ContentProperty(o.GetType());
					if (cp != null) Put(o, Property(o.GetType(), cp), child, Key(c), c);
					else if (!TryAdd(o, child, Key(c))) throw new XamlParseException($"{o.GetType().Name} can't hold {child.GetType().Name}", c);
				}
			}
			ancestors.RemoveAt(ancestors.Count - 1);
		}

		static string Key(XElement e) => e.Attributes().FirstOrDefault(a => IsX(a.Name.Namespace) && a.Name.LocalName == "Key")?.Value;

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

		void Put(object o, PropertyInfo pi, object child, string key, IXmlLineInfo where)
		{
			var bp = o is BindableObject ? Bindable(o.GetType(), pi.Name) : null;
			if (pi.PropertyType.IsInstanceOfType(child) && (bp != null || pi.CanWrite))
			{
				if (bp != null) ((BindableObject)o).SetValue(bp, child);
				else pi.SetValue(o, child);
			}
			else if (!TryAdd(pi.GetValue(o), child, key))
				throw new XamlParseException($"{pi.Name} of {o.GetType().Name} can't take {child.GetType().Name}", where);
		}

		static bool TryAdd(object collection, object item, string key)
		{
			if (collection is ResourceDictionary rd) { rd[key ?? (item as Style)?.TargetType.FullName] = item; return true; }
			var add = collection?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(item));
			add?.Invoke(collection, new[] { item });
			return add != null;
		}

		void SetAttribute(object o, string name, string value, XElement e)
		{
			var type = o.GetType();
			if (o is Setter setter && ancestors.OfType<Style>().LastOrDefault() is Style style)
			{
				if (name == "Property") { setter.Property = SetterProperty(style.TargetType, value, e); return; }
				if (name == "Value" && setter.Property != null) { setter.Value = Value(value, setter.Property.ReturnType, e); return; }
			}
			BindableProperty bp;
			if (name.Contains('.'))
			{
				var dot = name.LastIndexOf('.');
				var owner = ResolveType(e.GetDefaultNamespace() + name.Substring(0, dot), e);
				bp = Bindable(owner, name.Substring(dot + 1)) ?? throw new XamlParseException($"No attached property {name}", e);
				Assign(o, bp, null, value, e);
				return;
			}
			var ev = type.GetEvent(name);
			if (ev != null)
			{
				var method = root.GetType().GetMethod(value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
					?? throw new XamlParseException($"No method {value} on {root.GetType().Name} for {name}", e);
				ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, root, method));
				return;
			}
			bp = o is BindableObject ? Bindable(type, name) : null;
			var pi = Property(type, name);
			if (bp == null && pi == null) throw new XamlParseException($"No property {name} on {type.Name}", e);
			Assign(o, bp, pi, value, e);
		}

		void Assign(object o, BindableProperty bp, PropertyInfo pi, string value, XElement e)
		{
			void Apply()
			{
				var v = Value(value, bp?.ReturnType ?? pi.PropertyType, e);
				if (v is Binding binding)
				{
					if (bp == null) throw new XamlParseException($"{pi.Name} is not bindable", e);
					((BindableObject)o).SetBinding(bp, binding);
				}
				else if (bp != null)
				{
					try { ((BindableObject)o).SetValue(bp, v); }
					catch (ArgumentException ex) { throw new XamlParseException(ex.Message, e); }
				}
				else if (pi.CanWrite) pi.SetValue(o, v);
				else if (!TryAdd(pi.GetValue(o), v, null)) throw new XamlParseException($"{pi.Name} is read-only", e);
			}
			if (value.Contains("x:Reference")) deferred.Add(Apply);
			else Apply();
		}

		BindableProperty SetterProperty(Type target, string name, XElement e)
		{
			if (!name.Contains('.')) return Bindable(target, name) ?? throw new XamlParseException($"No bindable property {name} on {target.Name}", e);
			var dot = name.LastIndexOf('.');
			return Bindable(ResolveTypeName(name.Substring(0, dot), e), name.Substring(dot + 1)) ?? throw new XamlParseException($"No bindable property {name}", e);
		}

		object Value(string text, Type type, XElement e)
		{
			if (text.StartsWith("{}")) text = text.Substring(2);
			else if (text.StartsWith("{")) return Markup(text, type, e);
			if (type == typeof(Type)) return ResolveTypeName(text, e);
			if (!Conv.TryConvert(text, type, out var v)) throw new XamlParseException($"Cannot convert \"{text}\" to {type.Name}", e);
			return v;
		}

		// {StaticResource k}, {x:Static p:T.M}, {x:Reference n}, {x:Type T}, {x:Null}, {Binding Path, Mode=…, Source=…, StringFormat=…}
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
				case "DynamicResource":
					var key = first ?? Arg("Key");
					foreach (var a in ancestors.AsEnumerable().Reverse())
						if (a is VisualElement ve && ve.HasResources && ve.Resources.TryGetValue(key, out var found)) return found;
					if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue)) return appValue;
					throw new XamlParseException($"StaticResource not found for key {key}", e);
				case "Static":
					var member = first ?? Arg("Member");
					var dot = member.LastIndexOf('.');
					var owner = ResolveTypeName(member.Substring(0, dot), e);
					var m = member.Substring(dot + 1);
					var f = owner.GetField(m, BindingFlags.Public | BindingFlags.Static);
					if (f != null) return f.GetValue(null);
					var p = owner.GetProperty(m, BindingFlags.Public | BindingFlags.Static) ?? throw new XamlParseException($"No static member {member}", e);
					return p.GetValue(null);
				case "Reference":
					var n = first ?? Arg("Name");
					return names.TryGetValue(n, out var r) ? r : throw new XamlParseException($"No element named {n} for x:Reference", e);
				case "Type":
					return ResolveTypeName(first ?? Arg("TypeName"), e);
				case "Null":
					return null;
				case "Binding":
					var b = new Binding(first ?? Arg("Path") ?? ".");
					var mode = Arg("Mode");
					if (mode != null) b.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), mode, true);
					var source = Arg("Source");
					if (source != null) b.Source = source.StartsWith("{") ? Markup(source, typeof(object), e) : source;
					b.StringFormat = Arg("StringFormat");
					return b;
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
			var ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(name.Substring(0, colon)) ?? throw new XamlParseException($"Unknown xmlns prefix in {name}", e);
			return ResolveType(ns + name.Substring(colon + 1), e);
		}

		Type ResolveType(XName name, IXmlLineInfo where)
		{
			var ns = name.NamespaceName;
			Type t = null;
			if (ns == FormsNs) t = typeof(Element).Assembly.GetType("Xamarin.Forms." + name.LocalName);
			else if (IsX(name.Namespace)) t = Type.GetType("System." + name.LocalName);
			else if (ns.StartsWith("clr-namespace:"))
			{
				var parts = ns.Substring("clr-namespace:".Length).Split(';');
				var asmName = parts.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("assembly="))?.Substring("assembly=".Length);
				var asm = asmName == null ? local
					: AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asmName) ?? Assembly.Load(asmName);
				t = asm.GetType(parts[0].Trim() + "." + name.LocalName);
			}
			return t ?? throw new XamlParseException($"Type {name.LocalName} not found in xmlns {ns}", where);
		}
	}
}
