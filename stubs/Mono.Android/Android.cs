// Stand-in for Xamarin.Android (Mono.Android): an activity host with only what BranoTor's Android head calls.
using System;
using System.Linq;
using System.Reflection;
using Android.OS;
using Android.Views;

namespace Android.OS
{
	public class Bundle
	{
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenLayout = 0x100,
		UiMode = 0x200,
		ScreenSize = 0x400,
		SmallestScreenSize = 0x800
	}
}

namespace Android.Views
{
	public enum Keycode
	{
		Back = 4,
		A = 29,
		Enter = 66
	}

	public enum KeyEventActions
	{
		Down = 0
	}

	public class KeyEvent
	{
		public KeyEvent(KeyEventActions action, Keycode code)
		{
			Action = action;
			KeyCode = code;
		}

		public KeyEventActions Action { get; }

		public Keycode KeyCode { get; }
	}
}

namespace Android.Content
{
	public class Context
	{
		public string PackageName => PackageManager.GetPackageInfo(null, 0).PackageName;

		public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
	}
}

namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}

namespace Android.Content.PM
{
	public class PackageInfo
	{
		public string PackageName { get; set; }
		public string VersionName { get; set; }
		public long LongVersionCode { get; set; }
	}

	/// <summary>Reads the installed package's AndroidManifest.xml (next to the program).</summary>
	public class PackageManager
	{
		/// <summary>
		/// Both packageName and flags are ignored, and the manifest next to the program is read; on
		/// Android the name selects an installed package, and an unknown name throws
		/// NameNotFoundException.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			var manifest = System.Xml.Linq.XElement.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
			System.Xml.Linq.XNamespace android = "http://schemas.android.com/apk/res/android";
			return new PackageInfo { PackageName = (string)manifest.Attribute("package"), VersionName = (string)manifest.Attribute(android + "versionName"), LongVersionCode = (long)manifest.Attribute(android + "versionCode") };
		}
	}
}

namespace Android.App
{
	public static class Application
	{
		public static Android.Content.Context Context { get; } = new Android.Content.Context();
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
	}

	public class Activity : Android.Content.Context
	{
		/// <summary>The activity the host started last.</summary>
		public static Activity Current { get; private set; }

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			return false;
		}

		/// <summary>Delivers a key as the device does: a down event goes to OnKeyDown.</summary>
		public virtual bool DispatchKeyEvent(KeyEvent e)
		{
			return e.Action == KeyEventActions.Down && OnKeyDown(e.KeyCode, e);
		}

		/// <summary>Starts the assembly's main launcher activity, as the launcher icon does.</summary>
		public static Activity Launch(Assembly assembly)
		{
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create); // the app's data folder, as the device makes it on install
			var type = assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			var activity = (Activity)Activator.CreateInstance(type);
			Current = activity;
			activity.OnCreate(null);
			return activity;
		}
	}
}
