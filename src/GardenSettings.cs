/*
 * Declares every garden configuration entry and binds it, with range limits, under the REX section
 * of the BepInEx config file. Bind must run before any entry's Value is read, and
 * GardenSystem.Initialize calls it first.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace GardenOfSacrifice
{
    internal static class GardenSettings
    {
        /// <summary>
        /// Other classes read these entries directly: the projection reads Intensity, and it passes
        /// Quality to the shader as a parameter.
        /// </summary>
        internal static ConfigEntry<float> Radius, Opening, Duration, Collapse, Charge, Heal, Cost, FinalHeal, CloneDamage, Intensity;
        internal static ConfigEntry<int> Quality;
        internal static ConfigEntry<int> GrowthLimit;
        internal static ConfigEntry<float> GrowthInterval, BloomHeal, BloomCooldown, BloomRadius;
        /// <summary>
        /// Key is bound as a KeyCode entry that defaults to T.
        /// </summary>
        internal static ConfigEntry<KeyCode> Key;
        internal static void Bind(ConfigFile c)
        {
            Radius = F(c,"Radius",62.5f,2,150,"Stationary garden radius in meters."); Opening=F(c,"ExpansionDuration",3.5f,1,12,"Seed, blooming wave and forest growth in seconds."); Duration=F(c,"ActiveDuration",34,1,90,"Active garden seconds after expansion.");
            // HealthCostReduction is limited to 0–1, the same range GardenRules.Cost clamps its
            // reduction into; Cost(40, 0.5) gives 20.
            Collapse=F(c,"CollapseDuration",2,.5f,8,"Final bloom and dissolution seconds."); Charge=F(c,"DamageToCharge",100,1,10000,"Level-scaled base damage multiples."); Heal=F(c,"HealingPerSecond",.02f,0,.25f,"Fraction of maximum health per second to allied players and this garden's clone."); Cost=F(c,"HealthCostReduction",.5f,0,1,"Reduction only at native REX ability health-expenditure calls.");
            GrowthInterval=F(c,"TanglingGrowthInterval",.75f,.35f,5,"Seconds between scattered native R casts; skips a cast when the live-flower cap is reached.");
            // Integer entries are bound directly with their own integer ranges instead of through
            // F.
            GrowthLimit=c.Bind("REX","MaxTanglingGrowthFlowers",8,new ConfigDescription("Maximum concurrent domain R flowers; limits native searches, tendrils and heal effects.",new AcceptableValueRange<int>(1,12)));
            BloomHeal=F(c,"SacrificialBloomHeal",.01f,0,.2f,"Nearby ally healing fraction after actual ability health expenditure."); BloomCooldown=F(c,"SacrificialBloomCooldown",1,.1f,10,"Minimum seconds between blooms."); BloomRadius=F(c,"SacrificialBloomRadius",14,1,60,"Nearby allies must also be inside the garden.");
            FinalHeal=F(c,"FinalBloomHeal",.1f,0,1,"One healing burst on natural expiry only."); CloneDamage=F(c,"CloneDamageMultiplier",.5f,0,2,"Clone damage stat relative to caster, no item or equipment duplication."); Intensity=F(c,"EnvironmentalIntensity",1,0,1,"Garden projection strength."); Quality=c.Bind("REX","VisualQuality",1,new ConfigDescription("0 low, 1 balanced, 2 high; batched foliage density and update rate.",new AcceptableValueRange<int>(0,2))); Key=c.Bind("REX","ActivationKey",KeyCode.T,"Additional charged domain ability.");
        }
        /// <summary>
        /// Binds one float entry in the REX section with its default, its inclusive allowed range
        /// and its description.
        /// </summary>
        private static ConfigEntry<float> F(ConfigFile c,string key,float value,float min,float max,string description){return c.Bind("REX",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max)));}
    }
}
