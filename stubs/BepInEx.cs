// Plain stand-in for the plugin loader: the plugin attribute, the plugin base class and its logger.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string guid, string name, string version)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		// The log source is named after the plugin, as its BepInPlugin attribute gives it.
		protected BaseUnityPlugin()
		{
			Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
		}

		protected Logging.ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string sourceName;

		public ManualLogSource(string sourceName)
		{
			this.sourceName = sourceName;
		}

		public void LogWarning(object data)
		{
			Log("Warning", data);
		}

		public void LogError(object data)
		{
			Log("Error", data);
		}

		// One console line a message; a null message is written empty.
		private void Log(string level, object data)
		{
			Console.WriteLine($"[{level}: {sourceName}] {data}");
		}
	}
}
