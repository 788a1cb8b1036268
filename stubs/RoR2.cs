// Plain stand-in for the game: the catalog, language and skin types that the plugin and the host's
// part call. None of the game's own logic is rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
	public enum BodyIndex
	{
	}

	public class ResourceAvailability
	{
		private bool available;
		private Action onAvailable;

		// A callback registered once the resource is available runs at once.
		public void CallWhenAvailable(Action callback)
		{
			if (available)
			{
				callback();
			}
			else
			{
				onAvailable += callback;
			}
		}

		// Called by the host when the resource is ready.
		public void MakeAvailable()
		{
			available = true;
			onAvailable?.Invoke();
			onAvailable = null;
		}
	}

	public static class BodyCatalog
	{
		public static ResourceAvailability availability = new ResourceAvailability();
		public static SkinDef[][] skins;
		private static GameObject[] bodyPrefabs;

		// The host registers the body prefabs; this starts a new catalog, not yet available, whose
		// skin lists are taken from each body's model.
		public static void SetBodyPrefabs(GameObject[] prefabs)
		{
			bodyPrefabs = prefabs;
			skins = Array.ConvertAll(prefabs, prefab => prefab.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins);
			availability = new ResourceAvailability();
		}

		public static GameObject FindBodyPrefab(string bodyName)
		{
			return Array.Find(bodyPrefabs, prefab => prefab.name == bodyName);
		}

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
		{
			return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
		}
	}

	public class Language
	{
		private readonly Dictionary<string, string> ownStrings;
		private Dictionary<string, string> strings = new Dictionary<string, string>();

		// The host makes the language with the game's own strings.
		public Language(Dictionary<string, string> ownStrings)
		{
			this.ownStrings = ownStrings;
		}

		// Not inlined, so that a hook on it is always reached.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings()
		{
			strings = new Dictionary<string, string>(ownStrings);
		}

		public void SetStringByToken(string token, string localizedString)
		{
			strings[token] = localizedString;
		}

		public string GetLocalizedStringByToken(string token)
		{
			return strings.GetValueOrDefault(token, token);
		}
	}

	public class UnlockableDef : ScriptableObject
	{
	}

	public class CharacterModel
	{
		public struct RendererInfo
		{
			public Material defaultMaterial;
			public ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
			public Renderer renderer;
		}
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins;
	}

	public class SkinDef : ScriptableObject
	{
		public Sprite icon;
		public string nameToken;
		public GameObject rootObject;
		public SkinDef[] baseSkins;
		public UnlockableDef unlockableDef;
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;

		// The game's own setup is not rebuilt; the method is here so that it can be hooked.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Awake()
		{
		}

		public struct GameObjectActivation
		{
		}

		public struct MeshReplacement
		{
			public Mesh mesh;
			public Renderer renderer;
		}

		public struct MinionSkinReplacement
		{
		}

		public struct ProjectileGhostReplacement
		{
		}
	}
}

namespace RoR2.ContentManagement
{
	// Holds the namespace that the plugin names.
	internal class ContentManager
	{
	}
}
