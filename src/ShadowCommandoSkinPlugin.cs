/*
 * Adds three extra skins to the game's CommandoBody as a BepInEx plugin, all drawn from an asset
 * bundle embedded in the plugin assembly. Awake loads that bundle, hooks Language.LoadStrings so
 * the skin name tokens get display text, gives three bundle materials the game's deferred standard
 * shader, and defers skin creation until the body catalog is available. BodyCatalogInit then turns
 * off SkinDef.Awake while the three builders each create a SkinDef, append it to the model's
 * ModelSkinController.skins and write the grown array back into BodyCatalog.skins. The bundle is
 * shared state, so it must be loaded before anything reads from it.
 */
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System.Reflection;
using System;
using UnityEngine.Rendering;

namespace ShadowCommandoSkin
{
    [BepInPlugin("com.JallaRel.ShadowCommandoSkin", "ShadowCommandoSkin", "1.1.1")]
	public class ShadowCommandoSkinPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Set once in Awake and read by every LoadAsset call below, so it must be loaded before
		/// ReplaceShaders runs and before BodyCatalogInit fires.
		/// </summary>
		private static AssetBundle assetBundle;

		// List of materials with RoR standard shaders
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();

		// Static Instance of the plugin
        internal static ShadowCommandoSkinPlugin Instance { get; private set; }
		// Logger instance of the plugin
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

		// Awake function to initialize the plugin
		private void Awake()
		{
			// Set the instance of the plugin
			Instance = this;

			// The bundle comes from a manifest resource inside this assembly, not from a file on
			// disk.
			using (Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ShadowCommandoSkin.jallarelshadowcommandoskin"))
			{
				assetBundle = AssetBundle.LoadFromStream(assetStream);
			}

			// Skin creation is deferred because FindBodyPrefab, FindBodyIndex and
			// BodyCatalog.skins need a populated body catalog.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

			// Language.LoadStrings hook
			HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

			// Replace shaders
			ReplaceShaders();
		}

		// Replace shaders
		private static void ReplaceShaders()
		{
			// The three materials are loaded once at startup. The list keeps a reference to each
			// modified material.
			// Actual skins
			materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/marShadow.mat", "Hopoo Games/Deferred/Standard"));
			// All three materials get the same shader name; only the material asset paths differ.
			materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/marShadowAndroidY.mat", "Hopoo Games/Deferred/Standard"));
			materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/marShadowAndroidG.mat", "Hopoo Games/Deferred/Standard"));
		}

		// Load a material from the asset bundle and replace the shader with the specified shader
		private static Material LoadMaterialWithReplacedShader(string materialPath, string shaderName)
		{
			// If the path is not in the bundle, LoadAsset returns null and the shader assignment
			// below throws, which ends Awake at that point.
			Material material = assetBundle.LoadAsset<Material>(materialPath);

			// Shader.Find looks the shader up by name among loaded shaders, so the material uses
			// the game's shader of that name instead of the one stored in the bundle.
			material.shader = Shader.Find(shaderName);

			// The material object is changed in place, and that same reference is returned and
			// stored in the list.
			return material;
		}

		// Language.LoadStrings hook
		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			// The original loader runs first, so these three tokens are set after the base strings
			// and override any entry with the same token.
			orig(self);

			// Localisation for skins
			self.SetStringByToken("JALLAREL_SKIN_SHADOWCOMMANDOSKIN_NAME", "Shadow");
			self.SetStringByToken("JALLAREL_SKIN_SHADOWANDROIDCOMMANDO_NAME", "Shadow(Android-Y)");
			self.SetStringByToken("JALLAREL_SKIN_SHADOWMETALGCOMMANDO_NAME", "Shadow(Android-G)");
		}

		// Nothing function for hooking SkinDef.Awake
		private static void Nothing(Action<SkinDef> orig, SkinDef self)
		{

		}

		// BodyCatalog Init
		private static void BodyCatalogInit()
		{
			// Looked up by reflection because Awake is a non-public instance method of SkinDef.
			MethodInfo skinDefAwakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
			// CreateInstance runs Awake at once, so the hook swaps in the empty method before any
			// builder creates a SkinDef whose fields are still unset.
			HookEndpointManager.Add(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

			// Each builder catches its own exceptions, so one failing skin does not stop the
			// others or skip the hook removal below.
			AddCommandoBodyShadowCommandoSkinSkin();
			AddCommandoBodyShadowAndroidCommandoSkin();
			AddCommandoBodyShadowMetalGCommandoSkin();

			// A new delegate to the same static method compares equal to the one added, so this
			// removes that hook; SkinDefs created later run their normal Awake.
			HookEndpointManager.Remove(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
		}

		/// <summary>
		/// Builds the plain Shadow skin; the two builders below follow the same steps with their
		/// own icon, token, material and mesh.
		/// </summary>
		private static void AddCommandoBodyShadowCommandoSkinSkin()
		{
			// Both names are used for the catalog lookup and for the failure log messages.
			string bodyName = "CommandoBody";
			string skinName = "ShadowCommandoSkin";
		
			// Any exception in the steps below, wrapped or not, ends up in the catch that logs and
			// skips this skin.
			try
			{
				// Find body prefab, get model and it's renderers
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

				// A missing component or model transform throws NullReferenceException here, which
				// the outer catch logs without a field label.
				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				GameObject model = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = model.GetComponent<ModelSkinController>();
				// Passing true includes inactive children; the index 6 used below depends on the
				// order and count of this array.
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				// Create new SkinDef instance
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

				// TryCatchThrow attaches the step label, so the catch below can log which field
				// failed through ex.Message.
				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\ShadowCommandoSkin\Icons\ShadowCommandoSkinIcon.png"));
				skin.name = skinName;
				skin.nameToken = "JALLAREL_SKIN_SHADOWCOMMANDOSKIN_NAME";
				skin.rootObject = model;

				// The base skin is the entry at index 0, read before this method grows the array;
				// an empty skins array throws, reported as "Base Skins".
				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

				// Only one renderer is reskinned; if the model has six or fewer renderers,
				// renderers[6] throws and is reported as "Renderer Infos".
				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] 
				{
					new CharacterModel.RendererInfo
					{
						// This is the same asset path whose shader ReplaceShaders already swapped.
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/marShadow.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[6]
					}
				});
				// Replaces the mesh on the same renderer, index 6, that gets the new material
				// above.
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] 
				{
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle.LoadAsset<UnityEngine.Mesh>(@"Assets/SkinMods/ShadowRidersCommando/Meshes/riders_shadow.mesh"),
						renderer = renderers[6]
					}
				});

				// Empty arrays are assigned for unused replacement lists rather than leaving the
				// fields unset.
				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				// Add skin to skins array
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				// Example: with one existing skin, Resize makes a length-2 array and the new skin
				// lands at index 1.
				skinController.skins[skinController.skins.Length - 1] = skin;

				// Put skin back into array
				int bodyIndex = (int)BodyCatalog.FindBodyIndex(bodyPrefab);
				// Array.Resize allocates a new array, so the catalog's entry for this body still
				// points to the old one until it is replaced here.
				BodyCatalog.skins[bodyIndex] = skinController.skins;
			}
			catch (Exception ex)
			{
				// Wrapped failures carry the step label as Message and the real error as
				// InnerException; unwrapped ones carry their own message, and their InnerException
				// may be null.
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
			}
		}
		/// <summary>
		/// Same steps as the first builder, using the Android-Y material, mesh, icon and name
		/// token.
		/// </summary>
		private static void AddCommandoBodyShadowAndroidCommandoSkin()
		{
			string bodyName = "CommandoBody";
			string skinName = "ShadowAndroidCommando";
		
			try
			{
				// Find body prefab, get model and it's renderers
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				GameObject model = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = model.GetComponent<ModelSkinController>();
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				// Create new SkinDef instance
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\ShadowCommandoSkin\Icons\ShadowAndroidCommandoIcon.png"));
				skin.name = skinName;
				skin.nameToken = "JALLAREL_SKIN_SHADOWANDROIDCOMMANDO_NAME";
				skin.rootObject = model;

				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] 
				{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/marShadowAndroidY.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[6]
					}
				});
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] 
				{
					new SkinDef.MeshReplacement
					{
						// Unlike the first builder's mesh path, this one lies under the
						// ShadowCommandoSkin folder.
						mesh = assetBundle.LoadAsset<UnityEngine.Mesh>(@"Assets\SkinMods\ShadowCommandoSkin\Meshes\riders_shadowY.mesh"),
						renderer = renderers[6]
					}
				});

				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				// Add skin to skins array
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;

				// Put skin back into array
				int bodyIndex = (int)BodyCatalog.FindBodyIndex(bodyPrefab);
				BodyCatalog.skins[bodyIndex] = skinController.skins;
			}
			catch (Exception ex)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
			}
		}
		/// <summary>
		/// Same steps again, using the Android-G material, mesh, icon and name token.
		/// </summary>
		private static void AddCommandoBodyShadowMetalGCommandoSkin()
		{
			string bodyName = "CommandoBody";
			string skinName = "ShadowMetalGCommando";
		
			try
			{
				// Find body prefab, get model and it's renderers
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				GameObject model = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = model.GetComponent<ModelSkinController>();
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				// Create new SkinDef instance
				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\ShadowCommandoSkin\Icons\ShadowMetalGCommandoIcon.png"));
				skin.name = skinName;
				skin.nameToken = "JALLAREL_SKIN_SHADOWMETALGCOMMANDO_NAME";
				skin.rootObject = model;

				TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
				TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
				TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

				TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] 
				{
					new CharacterModel.RendererInfo
					{
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/marShadowAndroidG.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = renderers[6]
					}
				});
				TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] 
				{
					new SkinDef.MeshReplacement
					{
						mesh = assetBundle.LoadAsset<UnityEngine.Mesh>(@"Assets\SkinMods\ShadowCommandoSkin\Meshes\riders_shadowG.mesh"),
						renderer = renderers[6]
					}
				});

				TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
				TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

				// Add skin to skins array
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;

				// Put skin back into array
				int bodyIndex = (int)BodyCatalog.FindBodyIndex(bodyPrefab);
				BodyCatalog.skins[bodyIndex] = skinController.skins;
			}
			catch (Exception ex)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
			}
		}
		/// <summary>
		/// Runs the action and rethrows any exception as a new Exception whose Message is the label
		/// and whose InnerException is the original; a null action does nothing.
		/// </summary>
		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception ex)
			{
				// The original exception is kept as the inner exception, so the outer catch can
				// log the real error after the label.
				throw new Exception(message, ex);
			}
		}
	}
}
