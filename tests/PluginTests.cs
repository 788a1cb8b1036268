using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using Xunit;

// The plugin and the stand-ins keep static state, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
	private static readonly string[] shadowSkins = { "ShadowCommandoSkin", "ShadowAndroidCommando", "ShadowMetalGCommando" };
	/// <summary>
	/// Receives all console output once StartPlugin redirects it, so the warning and error lines
	/// can be matched as text.
	/// </summary>
	private readonly StringWriter log = new StringWriter();
	private Language language;

	// Builds the game's side and starts the plugin as the example does, then makes the body catalog
	// available. SkinDef.Awake must be held off while the skins are built and run again after.
	private GameObject StartPlugin(int rendererCount, bool registerCommando = true)
	{
		Console.SetOut(log);
		language = Program.BuildGame(rendererCount, "Default", "Alt");
		GameObject commando = BodyCatalog.FindBodyPrefab("CommandoBody");
		// Empties the catalog after the commando prefab was built, so FindBodyPrefab for it
		// returns null from here on.
		if (!registerCommando)
		{
			BodyCatalog.SetBodyPrefabs(Array.Empty<GameObject>());
		}
		Program.LoadPlugin();
		MethodInfo skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
		int awakeCalls = 0;
		// This hook never calls orig, so while it is attached it replaces Awake's body and only
		// counts calls.
		Action<Action<SkinDef>, SkinDef> countAwake = (orig, self) => awakeCalls++;
		HookEndpointManager.Add(skinDefAwake, countAwake);
		try
		{
			BodyCatalog.availability.MakeAvailable();
			// The skins are built during the catalog callback, yet none of them reached this
			// counter.
			Assert.Equal(0, awakeCalls);
			ScriptableObject.CreateInstance<SkinDef>();
			// A SkinDef made after the callback does reach the counter, so Awake is no longer held
			// off.
			Assert.Equal(1, awakeCalls);
		}
		finally
		{
			// Removed even when an assertion fails, so the static hook does not carry over into
			// later tests.
			HookEndpointManager.Remove(skinDefAwake, countAwake);
		}
		return commando.GetComponent<ModelLocator>().modelTransform.gameObject;
	}

	[Fact]
	public void StartGivesTheSkinMaterialsTheDeferredStandardShader()
	{
		StartPlugin(7);
		// Skip(2) passes over the game's Default and Alt skins.
		Assert.All(BodyCatalog.skins[0].Skip(2), skin => Assert.Same(Shader.Find("Hopoo Games/Deferred/Standard"), skin.rendererInfos[0].defaultMaterial.shader));
	}

	[Fact]
	public void EachLanguageLoadNamesTheSkinsAfterTheGamesOwnStrings()
	{
		StartPlugin(7);
		for (int load = 0; load < 2; load++)
		{
			language.LoadStrings();
			Assert.Equal("Commando", language.GetLocalizedStringByToken("COMMANDO_BODY_NAME"));
			Assert.Equal("Shadow", language.GetLocalizedStringByToken("JALLAREL_SKIN_SHADOWCOMMANDOSKIN_NAME"));
			Assert.Equal("Shadow(Android-Y)", language.GetLocalizedStringByToken("JALLAREL_SKIN_SHADOWANDROIDCOMMANDO_NAME"));
			Assert.Equal("Shadow(Android-G)", language.GetLocalizedStringByToken("JALLAREL_SKIN_SHADOWMETALGCOMMANDO_NAME"));
		}
	}

	[Fact]
	public void CatalogAvailabilityAppendsTheThreeSkinsToTheCommando()
	{
		GameObject model = StartPlugin(7);
		SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
		// Depth first, the model has no Renderer of its own, so with 7 parts index 6 is Renderer6.
		Renderer renderer = model.GetComponentsInChildren<Renderer>(true)[6];
		Assert.Same(skins, BodyCatalog.skins[0]);
		Assert.Equal(new[] { "Default", "Alt" }.Concat(shadowSkins), skins.Select(skin => skin.name));
		Assert.Equal(new[] { "JALLAREL_SKIN_SHADOWCOMMANDOSKIN_NAME", "JALLAREL_SKIN_SHADOWANDROIDCOMMANDO_NAME", "JALLAREL_SKIN_SHADOWMETALGCOMMANDO_NAME" }, skins.Skip(2).Select(skin => skin.nameToken));
		Assert.Equal(new[] { "ShadowCommandoSkinIcon", "ShadowAndroidCommandoIcon", "ShadowMetalGCommandoIcon" }, skins.Skip(2).Select(skin => skin.icon.name));
		Assert.Equal(new[] { "marShadow", "marShadowAndroidY", "marShadowAndroidG" }, skins.Skip(2).Select(skin => skin.rendererInfos.Single().defaultMaterial.name));
		Assert.Equal(new[] { "riders_shadow", "riders_shadowY", "riders_shadowG" }, skins.Skip(2).Select(skin => skin.meshReplacements.Single().mesh.name));
		Assert.All(skins.Skip(2), skin =>
		{
			Assert.Same(model, skin.rootObject);
			Assert.Same(skins[0], skin.baseSkins.Single());
			Assert.Same(renderer, skin.rendererInfos[0].renderer);
			Assert.Same(renderer, skin.meshReplacements[0].renderer);
		});
	}

	[Fact]
	public void ASkinThatCannotBeBuiltIsReportedAndTheOthersAreTried()
	{
		// With 6 renderers there is no index 6, so every skin fails and the list keeps only the
		// game's 2.
		StartPlugin(6);
		Assert.Equal(2, BodyCatalog.skins[0].Length);
		Assert.All(shadowSkins, skinName => Assert.Contains($"[Warning: ShadowCommandoSkin] Failed to add \"{skinName}\" skin to \"CommandoBody\"{Environment.NewLine}[Warning: ShadowCommandoSkin] Field causing issue: Renderer Infos{Environment.NewLine}[Error: ShadowCommandoSkin] System.IndexOutOfRangeException", log.ToString()));
	}

	[Fact]
	public void ACommandoMissingFromTheCatalogIsReportedWithTheRawMessage()
	{
		StartPlugin(7, registerCommando: false);
		// The expected log uses the exception's own message as the field line, and the error line
		// is left empty.
		Assert.All(shadowSkins, skinName => Assert.Contains($"Failed to add \"{skinName}\" skin to \"CommandoBody\"{Environment.NewLine}[Warning: ShadowCommandoSkin] Field causing issue: {new NullReferenceException().Message}{Environment.NewLine}[Error: ShadowCommandoSkin] {Environment.NewLine}", log.ToString()));
	}
}
