/*
 * Checks what plugin start-up registers: the survivor's display name token, its SurvivorDef, a
 * body index that the BodyCatalog maps back to the same prefab, and the livery skill slot at index
 * 0. It then checks the shape of the prefab's skills, skins and base stats.
 */
using System.Linq;
using OppressorExample;
using OppressorMk2.Content;
using R2API;
using RoR2;
using Xunit;

namespace OppressorTests
{
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void PluginRegistersTheSurvivor()
        {
            Assert.Equal("Oppressor Mk II", LanguageAPI.GetString("OPPRESSOR_BODY_NAME"));
            Assert.Contains(OppressorSurvivor.OppressorSurvivorDef, ContentAddition.SurvivorDefs);
            Assert.NotEqual(BodyIndex.None, OppressorSurvivor.OppressorBodyIndex);
            Assert.Same(OppressorSurvivor.BodyPrefab, BodyCatalog.GetBodyPrefab(OppressorSurvivor.OppressorBodyIndex));
            Assert.Equal(0, OppressorSurvivor.LiverySkillSlotIndex);

            var prefab = OppressorSurvivor.BodyPrefab;
            var skills = prefab.GetComponents<GenericSkill>();
            // Five GenericSkill slots: slot 0 holds the 8 liveries (0 to 7) and the special family
            // has 2 variants, the sticky bombs and the orbital cannon.
            Assert.Equal(5, skills.Length);
            Assert.Equal(8, skills[OppressorSurvivor.LiverySkillSlotIndex].skillFamily.variants.Length);
            var locator = prefab.GetComponent<SkillLocator>();
            Assert.Equal(2, locator.special.skillFamily.variants.Length);
            // The model's skin controller holds 12 skins.
            Assert.Equal(12, prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Length);

            var body = prefab.GetComponent<CharacterBody>();
            Assert.Equal(135f, body.baseMaxHealth);
            Assert.Equal(12f, body.baseDamage);
            Assert.Equal(10.5f, body.baseMoveSpeed);
            // Equal means IgnoreFallDamage is the only flag set.
            Assert.Equal(CharacterBody.BodyFlags.IgnoreFallDamage, body.bodyFlags);
        }
    }
}
