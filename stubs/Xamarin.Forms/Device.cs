// Stand-in for Xamarin.Forms (headless): Device, DependencyService, Forms.Init and the Android FormsAppCompatActivity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Headless;

namespace Xamarin.Forms
{
	public static class Device
	{
		public const string Android = "Android";
		public const string iOS = "iOS";

		/// <summary>
		/// Fixed to Android, whereas Xamarin.Forms reports the platform that is actually running.
		/// </summary>
		public static string RuntimePlatform => Android;
		public static void BeginInvokeOnMainThread(Action action) => Driver.Post(action);
		public static void StartTimer(TimeSpan interval, Func<bool> callback) => Driver.StartTimer(interval, callback);
		/// <summary>
		/// This only prints the address, while Xamarin.Forms has the platform open it.
		/// </summary>
		public static void OpenUri(Uri uri) => Driver.Print("uri", uri.ToString());
	}

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class DependencyAttribute : Attribute
	{
		public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
		internal Type Implementor { get; }
	}

	public static class DependencyService
	{
		static readonly object gate = new object();
		static readonly Dictionary<Type, Type> byInterface = new Dictionary<Type, Type>();
		static readonly List<Type> types = new List<Type>();
		static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();
		static readonly Dictionary<Type, object> globals = new Dictionary<Type, object>();

		public static void Register<T, TImpl>() where T : class where TImpl : class, T { lock (gate) byInterface[typeof(T)] = typeof(TImpl); }

		public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
		{
			Type impl;
			lock (gate)
			{
				impl = Find(typeof(T));
				if (impl == null) return null;
				if (fetchTarget == DependencyFetchTarget.GlobalInstance && globals.TryGetValue(impl, out var existing)) return (T)existing;
			}
			var made = (T)Activator.CreateInstance(impl, true);
			if (fetchTarget == DependencyFetchTarget.NewInstance) return made;
			lock (gate) return (T)(globals.TryGetValue(impl, out var other) ? other : globals[impl] = made);
		}

		// Registered types first, then [assembly: Dependency(typeof(X))] in the loaded assemblies.
		static Type Find(Type wanted)
		{
			if (byInterface.TryGetValue(wanted, out var impl)) return impl;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && scanned.Add(a)))
			{
				try { types.AddRange(asm.GetCustomAttributes<DependencyAttribute>().Select(a => a.Implementor).Where(t => t != null && !types.Contains(t))); }
				catch (Exception) { }
			}
			return types.FirstOrDefault(wanted.IsAssignableFrom);
		}

		internal static void Reset()
		{
			lock (gate) { byInterface.Clear(); types.Clear(); scanned.Clear(); globals.Clear(); }
		}
	}

	public static class Forms
	{
		/// <summary>
		/// Empty here, unlike Xamarin.Forms, which sets up the platform in this call.
		/// </summary>
		public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) { }
	}
}

namespace Xamarin.Forms.Platform.Android
{
	public class FormsAppCompatActivity : global::Android.App.Activity
	{
		// Shows the application's MainPage once the activity is up (on the driver's main thread).
		protected void LoadApplication(Application application)
		{
			Application.Current = application ?? throw new ArgumentNullException(nameof(application));
			Driver.Post(application.Start);
		}

		public override bool OnKeyDown(global::Android.Views.Keycode keyCode, global::Android.Views.KeyEvent e)
		{
			if (keyCode != global::Android.Views.Keycode.Back) return base.OnKeyDown(keyCode, e);
			OnBackPressed();
			return true;
		}

		public virtual void OnBackPressed()
		{
			// When no page handles Back, this prints a line instead of passing the press on to
			// Android's default handling.
			if (Application.Current?.MainPage?.SendBackButtonPressed() != true) Driver.Print("app", "back on the first page: the app goes to the background");
		}
	}
}
