// The start: plays the host's part (the game and the plugin loader) on the stand-ins in stubs/, runs the
// plugin's jobs, then prints the commando's skins.
using System;
using System.Collections.Generic;
using RoR2;
using ShadowCommandoSkin;
using UnityEngine;

public static class Program
{
	// The game's side: its deferred standard shader, a registered CommandoBody whose model holds the
	// existing skins and the renderers, and a language with a few of the game's own strings.
	public static Language BuildGame(int rendererCount, params string[] skinNames)
	{
		new Shader("Hopoo Games/Deferred/Standard");
		GameObject body = new GameObject("CommandoBody");
		GameObject model = new GameObject("mdlCommandoDualies");
		model.transform.SetParent(body.transform);
		body.AddComponent<ModelLocator>().modelTransform = model.transform;
		for (int i = 0; i < rendererCount; i++)
		{
			GameObject part = new GameObject("Renderer" + i);
			part.transform.SetParent(model.transform);
			part.AddComponent<Renderer>();
		}
		Dictionary<string, string> ownStrings = new Dictionary<string, string> { ["COMMANDO_BODY_NAME"] = "Commando" };
		model.AddComponent<ModelSkinController>().skins = Array.ConvertAll(skinNames, skinName =>
		{
			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
			skin.name = skinName;
			skin.nameToken = "COMMANDO_SKIN_" + skinName.ToUpperInvariant() + "_NAME";
			ownStrings[skin.nameToken] = skinName;
			return skin;
		});
		BodyCatalog.SetBodyPrefabs(new[] { body });
		return new Language(ownStrings);
	}

	// The loader's side: the plugin is added to a GameObject, so that its Awake runs.
	public static ShadowCommandoSkinPlugin LoadPlugin()
	{
		return new GameObject("BepInEx_Manager").AddComponent<ShadowCommandoSkinPlugin>();
	}

	public static void Main(string[] args)
	{
		Language language = BuildGame(args.Length > 0 ? int.Parse(args[0]) : 7, args.Length > 1 ? args[1..] : new[] { "Default", "Alt" });
		LoadPlugin();
		// The game starts up: the body catalog becomes available, then the language loads.
		BodyCatalog.availability.MakeAvailable();
		language.LoadStrings();
		foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(BodyCatalog.FindBodyPrefab("CommandoBody"))])
		{
			CharacterModel.RendererInfo? rendererInfo = skin.rendererInfos?[0];
			Console.WriteLine($"{skin.name} \"{language.GetLocalizedStringByToken(skin.nameToken)}\": base {skin.baseSkins?[0].name}, material {rendererInfo?.defaultMaterial?.name} ({rendererInfo?.defaultMaterial?.shader?.name}), mesh {skin.meshReplacements?[0].mesh?.name}, icon {skin.icon?.name}, renderer {rendererInfo?.renderer?.gameObject.name}");
		}
	}
}
