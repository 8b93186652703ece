/*
 * Checks the mod's look and sound: skins, the armour pieces built from .kmsh files, palette
 * texels, animation, sigils, the jet hum, the lobby display, the game-feel cue and sound
 * replication. Skin checks compare each renderer's material against the SkinDef's renderer infos,
 * and the armour check counts renderers before and after a failed load. Input goes through
 * Input.HostPress while Arena.Run advances time. Model resolves a body's model transform through
 * its ModelLocator and serves most tests.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace KangMod.Tests
{
    /// <summary>Skins, armour, animation, lobby, sigils, game feel and networked sound.</summary>
    public class LookTests
    {
        static Transform Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform;

        [Fact]
        public void SixSkinsAreArtificersInEachPalette()
        {
            Game.Start();
            SkinDef mage = Addressables.LoadAssetAsync<SkinDef>("RoR2/Base/Mage/skinMageDefault.asset").WaitForCompletion();
            // Skins are read from the body prefab's model; the Same check below proves the lobby
            // display shares this very array.
            SkinDef[] skins = Model(BodyCatalog.FindBodyPrefab("KangBody")).GetComponent<ModelSkinController>().skins;
            Assert.Equal(new[] { "Conqueror", "HeWhoRemains", "Centurion", "Pharaoh", "Chronarch", "Exile" },
                skins.Select(s => s.name.Substring("skinKang".Length)));
            // Each skin lists Artificer's default skin as a base skin.
            Assert.All(skins, s => Assert.Contains(mage, s.baseSkins));
            Assert.Equal("He Who Remains", Language.GetString(skins[1].nameToken));
            Assert.Same(skins, SurvivorCatalog.FindSurvivorDef("Kang").displayPrefab.GetComponentInChildren<ModelSkinController>().skins);

            // Kang and his Legion soldiers spawn in their default skin; another skin applied shows its own.
            CharacterBody kang = Arena.Kang();
            Transform model = Model(kang.gameObject);
            ShowsSkin(model, skins[0]);
            // Applying skin index 2 must swap the model's materials within one short step.
            skins[2].Apply(model.gameObject);
            Arena.Run(0.05f);
            ShowsSkin(model, skins[2]);
            // Legion goes in slot 3 and is pressed to spawn soldiers, whose own model is checked
            // against its first skin.
            Arena.Equip(kang, 3, "KangLegion");
            Arena.Press(3);
            Arena.Run(1f);
            Transform soldier = Model(CharacterBody.readOnlyInstancesList.First(b => b && b.name.StartsWith("KangLegionSoldierBody")).gameObject);
            ShowsSkin(soldier, soldier.GetComponent<ModelSkinController>().skins[0]);
        }

        static void ShowsSkin(Transform model, SkinDef skin)
        {
            // Inactive renderers are included, so hidden pieces are checked too.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            // For every renderer info, the renderer of the same name must hold exactly that info's
            // default material; First throws if no renderer has the name.
            Assert.All(skin.skinDefParams.rendererInfos,
                i => Assert.Same(i.defaultMaterial, renderers.First(r => r.name == i.renderer.name).sharedMaterial));
        }

        [Fact]
        public void ArmourAndVisorComeFromTheArmorFiles()
        {
            CharacterBody kang = Arena.Kang();
            Transform model = Model(kang.gameObject);
            Renderer plate = model.GetComponentsInChildren<Renderer>(true).First(r => r.name == "kang_chestplate");
            Renderer visor = model.GetComponentsInChildren<Renderer>(true).First(r => r.name == KangArmor.VisorName);
            // The plate hangs from the chest bone and the visor from the head bone.
            Assert.Equal("chest", plate.transform.parent.name);
            Assert.Equal("head", visor.transform.parent.name);
            // The plate texture has 10 texels in all, as many as ArmorTexels returns.
            Assert.Equal(10, plate.sharedMaterial.mainTexture.width * plate.sharedMaterial.mainTexture.height);
            // The Artificer skirt is hidden on Kang's model.
            Assert.False(model.Find(KangArmor.MageSkirtPath).gameObject.activeSelf);
            Transform display = SurvivorCatalog.FindSurvivorDef("Kang").displayPrefab.GetComponentInChildren<CharacterModel>(true).transform;
            // The lobby display carries the plate as well.
            Assert.Contains(display.GetComponentsInChildren<Renderer>(true), r => r.name == "kang_chestplate");
        }

        [Fact]
        public void KmshReadingRejectsABrokenPieceAndLeavesNothingBehind()
        {
            CharacterBody kang = Arena.Kang();
            Transform model = Model(kang.gameObject);
            int renderers = model.GetComponentsInChildren<Renderer>(true).Length;
            // The armour folder sits next to the mod's assembly.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(KangArmor).Assembly.Location), "armor");
            string broken = Path.Combine(dir, "zz_broken.kmsh");
            try
            {
                File.WriteAllBytes(broken, new byte[] { (byte)'K', (byte)'M', (byte)'S', (byte)'X', 1, 0, 0, 0 });
                // Attaching to a live model must throw on the broken file and take back what it
                // built, so the renderer count is unchanged.
                Assert.Throws<InvalidDataException>(() => KangArmor.Attach(model, null));
                // The good piece built before the broken one is taken off again.
                Assert.Equal(renderers, model.GetComponentsInChildren<Renderer>(true).Length);
            }
            finally
            {
                // The broken file is deleted so no later Attach reads it.
                File.Delete(broken);
            }
        }

        [Fact]
        public void PaletteLayoutAndSelfChecksPass()
        {
            Game.Start();
            KangLook.SelfCheck();
            // KangLook.SelfCheck returns nothing; KangAnim.SelfCheck must report true.
            Assert.True(KangAnim.SelfCheck());
            Color32[] texels = KangLook.ArmorTexels(KangLook.Palettes[0]);
            Assert.Equal(10, texels.Length);
            // Texel 8 is the same in every palette, so that slot never changes with the palette.
            Assert.All(KangLook.Palettes, p => Assert.Equal(texels[8], KangLook.ArmorTexels(p)[8]));
        }

        [Fact]
        public void AnimationPosesSkillStatesAndPlaysClips()
        {
            CharacterBody kang = Arena.Kang();
            KangAnim anim = kang.GetComponent<KangAnim>();
            KangSeq seq = kang.GetComponent<KangSeq>();
            Assert.True(anim.enabled);
            Arena.Equip(kang, 0, "KangQuantumVolley");
            Input.HostPress(KeyCode.Mouse0);
            Arena.Run(0.2f);
            // While primary is held the animation poses the skill; 1.5 s after release the pose is
            // gone.
            Assert.True(anim.Posing);
            Input.HostRelease(KeyCode.Mouse0);
            Arena.Run(1.5f);
            Assert.False(anim.Posing);
            Input.HostPress(KeyCode.Space); Arena.Run(0.1f); Input.HostRelease(KeyCode.Space);
            // A jump starts the JumpConqueror sequence, which has ended within 3 s.
            Assert.Equal("JumpConqueror", seq.Current);
            Arena.Run(3f);
            Assert.NotEqual("JumpConqueror", seq.Current);
        }

        [Fact]
        public void LobbyHidesHandEffectsAndSigilsSitOnPalmsAndJets()
        {
            CharacterBody kang = Arena.Kang();
            ChildLocator locator = Model(kang.gameObject).GetComponent<ChildLocator>();
            // Both palm muzzles carry a sigil, which may be inactive.
            foreach (string palm in new[] { "MuzzleLeft", "MuzzleRight" })
                Assert.NotNull(locator.FindChild(palm).GetComponentInChildren<KangSigil>(true));
            // The jet, and its hum, run while Kang hovers on held jump and stop when he lands.
            KangJetHum hum = locator.FindChild("JetOn").GetComponent<KangJetHum>();
            Assert.False(hum.isActiveAndEnabled);
            Input.HostPress(KeyCode.Space);
            Arena.Run(0.6f);
            // 0.6 s into a held jump the hum is on; once Kang is grounded, within 5 s, it is off.
            Assert.True(hum.isActiveAndEnabled);
            Input.HostRelease(KeyCode.Space);
            Arena.RunUntil(() => kang.characterMotor.isGrounded, 5f);
            Assert.False(hum.isActiveAndEnabled);
            GameObject display = UnityEngine.Object.Instantiate(SurvivorCatalog.FindSurvivorDef("Kang").displayPrefab);
            try
            {
                Assert.NotNull(display.GetComponent<KangLobbyPose>());
                // Any child with VFXAttributes under the lobby display must be switched off by the
                // next short step.
                GameObject fx = new GameObject("HandFx");
                fx.transform.SetParent(display.transform, false);
                fx.AddComponent<VFXAttributes>();
                Arena.Run(0.05f);
                Assert.False(fx.activeSelf);
            }
            finally
            {
                // The display copy is destroyed even if an assert fails.
                UnityEngine.Object.Destroy(display);
            }
        }

        [Fact]
        public void GameFeelCueIsOffWhenItsKeyIsOff()
        {
            CharacterBody kang = Arena.Kang();
            CharacterBody golem = Arena.Enemy("GolemBody", new Vector3(0, 0, 10));
            // Fires the prune cue on the golem and counts the live shockwave effects after a short
            // step.
            int Rings()
            {
                GameFeel.OnPruned(golem);
                Arena.Run(0.02f);
                return UnityEngine.Object.FindObjectsOfType<EffectComponent>().Count(e => e.name.StartsWith(KangVfx.Shockwave.name));
            }
            string cfg = Path.Combine(Game.Root, "gamefeel.cfg");
            try
            {
                File.WriteAllText(cfg, "[GameFeel]\nPruneCue = false\n");
                // Init reads PruneCue = false from the file, so no ring appears.
                GameFeel.Init(new ConfigFile(cfg, true));
                Assert.Equal(0, Rings());
            }
            finally
            {
                // The cue is switched back on in finally, so the last call must show exactly one
                // ring.
                GameFeel.PruneCue = true;
            }
            Assert.Equal(1, Rings());
        }

        [Fact]
        public void NetworkedSoundReachesTheClients()
        {
            CharacterBody kang = Arena.Kang();
            // The count taken first proves exactly one message was sent.
            int sent = EntitySoundManager.HostSent.Count;
            KangSfx.PlayServer(KangSfx.Rewind.End, kang.gameObject);
            // The last message sent pairs the rewind-end sound with Kang's object.
            Assert.Equal((KangSfx.Rewind.End, kang.gameObject), EntitySoundManager.HostSent.Last());
            Assert.Equal(sent + 1, EntitySoundManager.HostSent.Count);
        }
    }
}
