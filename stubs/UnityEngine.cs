// Plain stand-in for the Unity engine: only the members that the plugin, the example and the hook
// replacement call. It renders nothing; it keeps objects, components and assets in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		// The engine calls a new component's or asset's Awake, private or public, as it is made.
		internal static T CallAwake<T>(T created)
		{
			created.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(created, BindingFlags.DoNotWrapExceptions, null, null, null);
			return created;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();

		public void SetParent(Transform parent)
		{
			parent.children.Add(this);
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class Renderer : Component
	{
	}

	public class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			AddComponent<Transform>();
		}

		public Transform transform => (Transform)components[0];

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T { gameObject = this };
			components.Add(component);
			return CallAwake(component);
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		// This object's own components come first, then each child's, depth first.
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			return CallAwake(new T());
		}
	}

	public class Shader : Object
	{
		private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

		// The host makes the game's shaders; Find only knows those.
		public Shader(string name)
		{
			this.name = name;
			shaders[name] = this;
		}

		public static Shader Find(string name)
		{
			return shaders.GetValueOrDefault(name);
		}
	}

	public class Material : Object
	{
		public Shader shader;
	}

	public class Sprite : Object
	{
	}

	public class Mesh : Object
	{
	}

	public class AssetBundle
	{
		private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

		// The placeholder bundle holds blank art: one asset a line, its type name, a tab and its name.
		public static AssetBundle LoadFromStream(Stream stream)
		{
			AssetBundle bundle = new AssetBundle();
			foreach (string[] line in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t')))
			{
				Object asset = (Object)Activator.CreateInstance(Type.GetType("UnityEngine." + line[0]));
				asset.name = Path.GetFileNameWithoutExtension(line[1].Replace('\\', '/'));
				bundle.assets[line[1]] = asset;
			}
			return bundle;
		}

		public T LoadAsset<T>(string name) where T : Object
		{
			return assets.GetValueOrDefault(name) as T;
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		On
	}
}
