/*
 * Adds a single-use throwable charge by cloning the BombOoze item and its projectile, removing
 * their damage, spawn, noise and hit effects, and swapping their visuals for a model from
 * Plugin.Bundle. Each copy of that model gets a particle and light rig copied from the
 * StaffSkeleton attach point, filtered by distance from the staff's main mesh and by colour. Three
 * Harmony patches then rely on the registered names: one nudges the stowed model away from the
 * player's body, one removes weapon stat lines from the charge's tooltip, and one takes over
 * Projectile.OnHit for the charge's projectile to pass the impact point to
 * LoxTeleportNetwork.RequestSummon and destroy the projectile. Register must run after the bundle
 * is loaded and the BombOoze and StaffSkeleton prefabs exist; each early return leaves it
 * unregistered so it can be called again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LoxSaddleBags
{
    internal static class LoxTeleportBomb
    {
        /// <summary>
        /// Prefab name of the item; IsCharge also accepts this name with "(Clone)" appended, so
        /// both spellings must stay in step.
        /// </summary>
        public const string ItemPrefab = "LoxTeleportBomb";
        /// <summary>
        /// The hit patch recognises the thrown projectile only by this name or the "(Clone)"
        /// literal in IsSummoningProjectile, so renaming one without the other stops summons from
        /// firing.
        /// </summary>
        public const string ProjectilePrefab = "LoxTeleportBomb_Projectile";
        private const string ModelPath = "assets/loxbundle/teleportation_bomb.prefab";
        private const string IconPath = "assets/loxbundle/icon_teleportation_bomb.png";
        /// <summary>
        /// Target length of the model's largest side, in the parent transform's local units;
        /// AddModel scales to it and AddDeadRaiserVfx sizes the effects against it.
        /// </summary>
        private const float VisualSize = 0.24f;
        /// <summary>
        /// World distance that the stowed model is pushed sideways, away from the player, by
        /// StowedChargeVisualPatch.
        /// </summary>
        private const float StowedClearance = 0.075f;

        private const bool UseDeadRaiserVfx = true;
        private const float DeadRaiserVfxScale = 0.85f;
        private const float DeadRaiserLightIntensity = 0.65f;
        /// <summary>
        /// Compared against FxDistance, which is already multiplied by the effect scale, so the
        /// limit applies at the charge's size rather than the staff's.
        /// </summary>
        private const float DeadRaiserMaxEmitterDistance = 0.3f;
        private const bool DeadRaiserFilterWarmEffects = true;


        /// <summary>
        /// Added to the centre of the largest original held mesh so the new model sits where the
        /// bomb was, slightly lower and further forward.
        /// </summary>
        private static readonly Vector3 HeldOffset = new Vector3(0f, -0.025f, 0.02f);
        /// <summary>
        /// Set only at the very end of Register, after both prefabs are handed to the managers.
        /// </summary>
        private static bool registered;

        internal static void Register()
        {
            if (registered) return;
            if (Plugin.Bundle == null) { Debug.LogWarning("Lox Saddle Bags: AssetBundle is missing."); return; }

            var model = Plugin.Bundle.LoadAsset<GameObject>(ModelPath);
            if (model == null) { Debug.LogWarning("Lox Saddle Bags: Cannot find " + ModelPath); return; }

            // BombOoze is the template for both the item and its projectile; its attack projectile
            // is read so the clone keeps the same throwing behaviour.
            var bomb = PrefabManager.Instance.GetPrefab("BombOoze");
            if (bomb == null) { Debug.LogWarning("Lox Saddle Bags: BombOoze is unavailable."); return; }
            var bombDrop = bomb.GetComponent<ItemDrop>();
            var bombProjectile = bombDrop != null ? bombDrop.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            if (bombProjectile == null || bombProjectile.GetComponent<Projectile>() == null) { Debug.LogWarning("Lox Saddle Bags: Bomb projectile is unavailable."); return; }

            var itemConfig = new ItemConfig
            {
                Name = "Lox Summoning Charge",
                Description = "A single-use magical charge that summons your bonded lox upon impact.",
                CraftingStation = "piece_magetable",
                Amount = 3,
                StackSize = 20
            };
            itemConfig.AddRequirement("Eitr", 1);
            itemConfig.AddRequirement("Wisp", 1);
            itemConfig.AddRequirement("Crystal", 1);
            // The recipe above yields three charges for one Eitr, one Wisp and one Crystal at
            // piece_magetable.
            var item = new CustomItem(ItemPrefab, "BombOoze", itemConfig);

            var itemDrop = item.ItemPrefab.GetComponent<ItemDrop>();
            var attachment = item.ItemPrefab.transform.Find("attach");
            // The ItemDrop is needed for the stat changes and the attach point for the held model;
            // without either the item is not added.
            if (itemDrop == null || attachment == null) { Debug.LogWarning("Lox Saddle Bags: BombOoze item layout has changed."); return; }

            // A separate clone is made so the original BombOoze projectile keeps its normal
            // behaviour.
            var projectile = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefab, bombProjectile);
            if (projectile == null) return;
            var projectileComponent = projectile.GetComponent<Projectile>();
            // Fields are set by name because any of them may be missing; clearing spawns, hit
            // effects, noise and area radius leaves the impact with no ooze, splash or sound, and
            // ProjectileHitPatch supplies the only effect.
            SetFieldIfPresent(projectileComponent, "m_spawnOnHit", null);
            SetFieldIfPresent(projectileComponent, "m_spawnItem", null);
            SetFieldIfPresent(projectileComponent, "m_spawnOnHitChance", 0f);
            SetFieldIfPresent(projectileComponent, "m_respawnItemOnHit", false);
            SetFieldIfPresent(projectileComponent, "m_hitEffects", new EffectList());
            SetFieldIfPresent(projectileComponent, "m_hitNoise", 0f);
            SetFieldIfPresent(projectileComponent, "m_aoe", 0f);
            // Original renderers and lights are disabled first so that only the added model, which
            // is enabled afterwards, is visible.
            HideOriginalVisuals(projectile.transform);
            AddModel(projectile.transform, model);

            var attachBack = item.ItemPrefab.transform.Find("attach_back");
            // The centre comes from mesh bounds, not from renderers, so it is still valid after
            // HideOriginalVisuals on the next line.
            var bombMeshCenter = GetOriginalMeshCenter(attachment);
            HideOriginalVisuals(item.ItemPrefab.transform);
            AddModel(attachment, model, bombMeshCenter + HeldOffset);
            // The back attach point is optional; when present it gets a model centred on its
            // origin with no held offset.
            if (attachBack != null) AddModel(attachBack, model);

            // The stats below are cleared so the charge has no damage, blocking, parrying or
            // durability; ChargeTooltipPatch hides the stat lines that remain.
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_attackForce = 0f;
            shared.m_attackStatusEffect = null;
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 0f;
            shared.m_deflectionForcePerLevel = 0f;
            shared.m_timedBlockBonus = 1f;
            shared.m_backstabBonus = 1f;
            SetFieldIfPresent(shared, "m_blockAdrenaline", 0f);
            SetFieldIfPresent(shared, "m_perfectBlockAdrenaline", 0f);
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            // Matches StackSize in the ItemConfig so both settings agree on 20.
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.1f;
            // The primary attack is always pointed at the new projectile; the secondary attack is
            // changed only when it already throws a projectile.
            ConfigureAttack(shared.m_attack, projectile);
            if (shared.m_secondaryAttack != null && shared.m_secondaryAttack.m_attackProjectile != null)
                ConfigureAttack(shared.m_secondaryAttack, projectile);

            // Falls back to Plugin.TeleportTrinketIcon; when both are missing the icons cloned
            // from BombOoze remain.
            var icon = Plugin.Bundle.LoadAsset<Sprite>(IconPath);
            if (icon != null) shared.m_icons = new[] { icon };
            else if (Plugin.TeleportTrinketIcon != null) shared.m_icons = new[] { Plugin.TeleportTrinketIcon };

            // The projectile prefab is added before the item that references it, and registered is
            // set only after both calls.
            PrefabManager.Instance.AddPrefab(projectile);
            ItemManager.Instance.AddItem(item);
            registered = true;
            Debug.Log("Lox Saddle Bags: LoxTeleportBomb registered.");
        }

        /// <summary>
        /// Makes an attack free of stamina, eitr and health cost, consumes one item per use and
        /// fires the charge's projectile with every start, trigger, trail and hit effect emptied; a
        /// null attack is ignored.
        /// </summary>
        private static void ConfigureAttack(Attack attack, GameObject projectile)
        {
            if (attack == null) return;
            attack.m_attackStamina = 0f;
            attack.m_attackEitr = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_consumeItem = true;
            attack.m_attackProjectile = projectile;
            attack.m_startEffect = new EffectList();
            attack.m_triggerEffect = new EffectList();
            attack.m_trailStartEffect = new EffectList();
            attack.m_hitEffect = new EffectList();

            SetFieldIfPresent(attack, "m_attackHealth", 0f);
            SetFieldIfPresent(attack, "m_attackUseAdrenaline", 0f);
            SetFieldIfPresent(attack, "m_attackAdrenaline", 0f);
            SetFieldIfPresent(attack, "m_startNoise", 0f);
            SetFieldIfPresent(attack, "m_hitNoise", 0f);
            SetFieldIfPresent(attack, "m_spawnOnTrigger", null);
            SetFieldIfPresent(attack, "m_spawnOnHit", null);
            // One projectile per burst and one burst per throw, so each consumed charge produces
            // at most one summon request.
            SetFieldIfPresent(attack, "m_projectiles", 1);
            SetFieldIfPresent(attack, "m_projectileBursts", 1);
        }

        /// <summary>
        /// Looks the field up by name with AccessTools, public or not; null is written only into
        /// reference-type fields and any other value only when it fits the field's type, so passing
        /// 0f to an int field is silently skipped.
        /// </summary>
        private static void SetFieldIfPresent(object target, string name, object value)
        {
            var field = AccessTools.Field(target.GetType(), name);
            if (field == null) return;
            if (value == null ? !field.FieldType.IsValueType : field.FieldType.IsInstanceOfType(value)) field.SetValue(target, value);
        }

        /// <summary>
        /// Disables rather than destroys, including on inactive children, so the hierarchy and
        /// attach transforms stay intact for the models added afterwards.
        /// </summary>
        private static void HideOriginalVisuals(Transform root)
        {
            foreach (var lodGroup in root.GetComponentsInChildren<LODGroup>(true)) lodGroup.enabled = false;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var light in root.GetComponentsInChildren<Light>(true)) light.enabled = false;
        }

        /// <summary>
        /// Picks the MeshFilter whose bounds size, converted into attachment space, has the largest
        /// squared length, and returns that mesh's bounds centre in attachment space; with no mesh
        /// the result is the zero vector, and ties keep the first one found.
        /// </summary>
        private static Vector3 GetOriginalMeshCenter(Transform attachment)
        {
            var bestCenter = Vector3.zero;
            float bestScore = 0f;
            foreach (var source in attachment.GetComponentsInChildren<MeshFilter>(true))
            {
                if (source.sharedMesh == null) continue;
                var bounds = source.sharedMesh.bounds;
                // The size vector is converted as a direction, so rotation can flip its signs;
                // sqrMagnitude ignores sign, so only length matters.
                var localSize = attachment.InverseTransformVector(source.transform.TransformVector(bounds.size));
                float score = localSize.sqrMagnitude;
                if (score <= bestScore) continue;
                bestScore = score;
                bestCenter = attachment.InverseTransformPoint(source.transform.TransformPoint(bounds.center));
            }
            return bestCenter;
        }

        /// <summary>
        /// Places a copy of source under target, scales it uniformly so its largest mesh side
        /// equals VisualSize, and moves it so the mesh's bounds centre lands on desiredCenter, or
        /// on the target's origin when none is given.
        /// </summary>
        private static void AddModel(Transform target, GameObject source, Vector3? desiredCenter = null)
        {
            var center = desiredCenter ?? Vector3.zero;
            var visual = UnityEngine.Object.Instantiate(source, target, false);
            visual.name = "TeleportationBomb_Visual";
            visual.transform.localPosition = center;
            visual.transform.localRotation = source.transform.localRotation;
            var filter = visual.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                var bounds = filter.sharedMesh.bounds;
                float max = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                // A degenerate mesh keeps the prefab's scale and is placed with its pivot at the
                // centre.
                if (max > 0.00001f)
                {
                    // Example: a mesh whose largest side is 0.6 gets scale 0.4; a bounds centre of
                    // (0, 0.3, 0) becomes (0, 0.12, 0), rotated and subtracted from center so the
                    // mesh's middle lands on center.
                    var scale = Vector3.one * (VisualSize / max);
                    visual.transform.localScale = scale;
                    visual.transform.localPosition = center - visual.transform.localRotation * Vector3.Scale(bounds.center, scale);
                }
            }
            // The effect is attached while the model's transform is final, so its scale and
            // rotation can be cancelled out.
            AddDeadRaiserVfx(visual.transform);
            visual.SetActive(true);
        }

        /// <summary>
        /// Copies the StaffSkeleton attach hierarchy into a child of the model, strips it down to
        /// particles, lights and renderers, and keeps only emitters close to the staff's main mesh
        /// that are not warm-coloured; any failure leaves the model without effects.
        /// </summary>
        private static void AddDeadRaiserVfx(Transform visual)
        {
            // Guards against a second effect on the same model.
            if (visual.Find("LoxDeadRaiserVFX") != null) return;

            GameObject fx = null;
            try
            {
                var source = PrefabManager.Instance.GetPrefab("StaffSkeleton");
                var sourceAttachment = source != null ? source.transform.Find("attach") : null;
                // These early returns leave fx null, so nothing is created and the model shows
                // without effects.
                if (sourceAttachment == null) { Debug.LogWarning("Lox Saddle Bags: StaffSkeleton/attach was not found."); return; }
                if (sourceAttachment.GetComponentsInChildren<ParticleSystem>(true).Length <= 0) { Debug.LogWarning("Lox Saddle Bags: No particles on StaffSkeleton/attach."); return; }

                Vector3 staffVisualCenter;
                float staffVisualDiameter;
                GetMainVisualBounds(sourceAttachment, out staffVisualCenter, out staffVisualDiameter);
                // Example: a staff diameter of 0.48 gives 0.24 / 0.48 = 0.5, inside the 0.4 to 1.6
                // clamp, so fxScale is 0.5 × 0.85 = 0.425; a zero diameter falls back to 1.
                float matchScale = staffVisualDiameter > 0.0001f ? Mathf.Clamp(VisualSize / staffVisualDiameter, 0.4f, 1.6f) : 1f;
                float fxScale = matchScale * DeadRaiserVfxScale;

                var bombFilter = visual.GetComponent<MeshFilter>();
                var bombLocalCenter = bombFilter != null && bombFilter.sharedMesh != null ? bombFilter.sharedMesh.bounds.center : Vector3.zero;
                fx = new GameObject("LoxDeadRaiserVFX");
                // Kept inactive while the rig is copied, stripped and filtered; it is switched on
                // only at the end.
                fx.SetActive(false);
                fx.transform.SetParent(visual, false);
                fx.transform.localPosition = bombLocalCenter;
                // Cancels the model's own rotation, so the effect keeps the orientation of the
                // model's parent whatever rotation the model prefab has.
                fx.transform.localRotation = Quaternion.Inverse(visual.localRotation);
                var bombScale = visual.localScale;
                // Dividing by the model's scale makes the effect's size relative to the parent
                // equal fxScale; example: model scale 0.4 with fxScale 0.425 gives a local scale
                // of 1.0625. The 0.0001 floor avoids division by zero.
                fx.transform.localScale = new Vector3(fxScale / Mathf.Max(0.0001f, Mathf.Abs(bombScale.x)), fxScale / Mathf.Max(0.0001f, Mathf.Abs(bombScale.y)), fxScale / Mathf.Max(0.0001f, Mathf.Abs(bombScale.z)));

                var rig = UnityEngine.Object.Instantiate(sourceAttachment.gameObject, fx.transform, false);
                rig.name = "DeadRaiserParticleRig";
                // Shifts the rig so the staff's main mesh centre sits at the fx origin, which lies
                // on the model's mesh centre.
                rig.transform.localPosition = -staffVisualCenter;
                rig.transform.localRotation = Quaternion.identity;
                rig.transform.localScale = Vector3.one;
                foreach (var lodGroup in rig.GetComponentsInChildren<LODGroup>(true)) lodGroup.enabled = false;
                // Only particle renderers stay on, so the staff's own meshes are copied but never
                // drawn.
                foreach (var renderer in rig.GetComponentsInChildren<Renderer>(true)) renderer.enabled = renderer is ParticleSystemRenderer;
                // Every component not in the list below, such as scripts or colliders, is removed
                // at once so the copied rig cannot run staff behaviour.
                foreach (var component in rig.GetComponentsInChildren<Component>(true))
                {
                    if (component == null || component is Transform || component is ParticleSystem
                        || component is ParticleSystemRenderer || component is ParticleSystemForceField
                        || component is Light || component is MeshFilter || component is Renderer
                        || component is LODGroup) continue;
                    UnityEngine.Object.DestroyImmediate(component);
                }
                rig.SetActive(true);

                int keptParticleSystems = 0;
                int disabledParticleSystems = 0;
                foreach (var particles in rig.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var particleMain = particles.main;
                    // Local simulation makes the particles follow the thrown or carried model;
                    // stopAction None keeps a stopped system from disabling or destroying its
                    // object.
                    particleMain.simulationSpace = ParticleSystemSimulationSpace.Local;
                    particleMain.stopAction = ParticleSystemStopAction.None;
                    var shape = particles.shape;
                    // The emitter position is the shape module's offset when shape is enabled,
                    // otherwise the particle object's origin, taken in world space.
                    var emitterAnchor = particles.transform.TransformPoint(shape.enabled ? shape.position : Vector3.zero);
                    float distance = FxDistance(rig.transform, staffVisualCenter, emitterAnchor, fxScale);
                    bool isWarm = IsWarmParticleSystem(particles);
                    // Emitters more than 0.3 scaled units from the staff centre, or judged warm by
                    // IsWarmParticleSystem, are turned off but left in the hierarchy.
                    if (distance > DeadRaiserMaxEmitterDistance || isWarm)
                    {
                        DisableParticleSystem(particles);
                        disabledParticleSystems++;
                        Debug.Log("Lox Saddle Bags: Disabled StaffSkeleton VFX '" + particles.name + "' (" + distance.ToString("F2") + " m, warm=" + isWarm.ToString() + ").");
                        continue;
                    }
                    // Looping systems are set to play on awake and every object up to the rig is
                    // activated, so they start when fx is switched on; kept systems that do not
                    // loop are not forced active.
                    if (particleMain.loop) { particleMain.playOnAwake = true; ActivateFxPath(particles.transform, rig.transform); }
                    keptParticleSystems++;
                    Debug.Log("Lox Saddle Bags: Kept StaffSkeleton VFX '" + particles.name + "' (" + distance.ToString("F2") + " m, material=" + GetParticleMaterialName(particles) + ").");
                }
                foreach (var light in rig.GetComponentsInChildren<Light>(true))
                {
                    // Lights use the same distance test as emitters but judge warmth from their
                    // own colour only.
                    float distance = FxDistance(rig.transform, staffVisualCenter, light.transform.position, fxScale);
                    if (distance > DeadRaiserMaxEmitterDistance || IsWarmColor(light.color))
                    {
                        light.enabled = false;
                        continue;
                    }
                    // Kept lights are dimmed to 65 percent, their range shrinks by fxScale, and
                    // shadows are turned off.
                    light.intensity *= DeadRaiserLightIntensity;
                    light.range *= fxScale;
                    light.shadows = LightShadows.None;
                    if (light.enabled) ActivateFxPath(light.transform, rig.transform);
                }

                fx.SetActive(true);
                Debug.Log("Lox Saddle Bags: StaffSkeleton VFX attached (" + keptParticleSystems.ToString() + " kept, " + disabledParticleSystems.ToString() + " disabled).");
            }
            catch (Exception e)
            {
                // On any exception the partly built effect is removed, so the model is never left
                // with a half-configured rig.
                if (fx != null) UnityEngine.Object.DestroyImmediate(fx);
                Debug.LogWarning("Lox Saddle Bags: Could not attach Dead Raiser VFX: " + e);
            }
        }

        /// <summary>
        /// Converts the world position into rig space, measures from the staff's main mesh centre
        /// and multiplies by fxScale; example: an emitter 0.5 units from the centre with fxScale
        /// 0.425 gives 0.2125, within the 0.3 limit.
        /// </summary>
        private static float FxDistance(Transform sourceRig, Vector3 staffCenter, Vector3 worldPosition, float fxScale)
        {
            return (sourceRig.InverseTransformPoint(worldPosition) - staffCenter).magnitude * fxScale;
        }

        /// <summary>
        /// Turns a system off completely: no play on awake, no loop, no emission, renderer hidden,
        /// and any live particles cleared at once.
        /// </summary>
        private static void DisableParticleSystem(ParticleSystem particles)
        {
            var main = particles.main;
            main.playOnAwake = false; main.loop = false;
            var emission = particles.emission; emission.enabled = false;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) renderer.enabled = false;
            particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Used only in log messages; returns an empty string when there is no renderer or
        /// material.
        /// </summary>
        private static string GetParticleMaterialName(ParticleSystem particles)
        {
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            return renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "";
        }

        /// <summary>
        /// True for red, orange and yellow tones: red must exceed blue by half again, and green
        /// must exceed blue by a quarter while staying between 0.18 and 1.15 times red. Example:
        /// (1, 0.5, 0.1) passes every test, while (0.6, 0.2, 0.8) fails because red is below blue.
        /// </summary>
        private static bool IsWarmColor(Color color)
        {
            // Keep only genuinely warm particles. This rejects purple/cyan smoke and dim grey dust.
            return color.a > 0.03f
                   && color.r > 0.08f
                   && color.r > color.b * 1.5f
                   && color.g > color.b * 1.25f
                   && color.g > color.r * 0.18f
                   && color.g < color.r * 1.15f;
        }

        /// <summary>
        /// True when both red and blue exceed green by 30 percent; example: (0.6, 0.2, 0.8) passes
        /// since 0.6 and 0.8 both exceed 0.26.
        /// </summary>
        private static bool IsPurpleColor(Color color)
        {
            return color.a > 0.03f && color.r > 0.08f && color.b > color.g * 1.3f && color.r > color.g * 1.3f;
        }
        /// <summary>
        /// Decides in order: a purple-type word in the material name means not warm; an orange,
        /// yellow or torch word in the particle or material name means warm; otherwise the colour
        /// samples below decide.
        /// </summary>
        private static bool IsWarmParticleSystem(ParticleSystem particles)
        {
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            var material = renderer != null ? renderer.sharedMaterial : null;
            string materialName = material != null ? material.name.ToLowerInvariant() : "";
            if (materialName.Contains("purple") || materialName.Contains("pink") || materialName.Contains("magenta") || materialName.Contains("violet"))
                return false;
            string particleName = particles.name.ToLowerInvariant();
            if (particleName.Contains("orange") || particleName.Contains("yellow") || particleName.Contains("torch") || materialName.Contains("orange") || materialName.Contains("yellow") || materialName.Contains("torch")) return true;
            // Strict fallback: do not inspect flame textures here, because a purple ground flame gets a
            // red/magenta tint. Use the material and initial particle color only, ignoring dark pixels.
            var baseColor = UnityEngine.Color.white;
            if (material != null)
            {
                if (material.HasProperty("_TintColor")) baseColor = material.GetColor("_TintColor");
                else if (material.HasProperty("_Color")) baseColor = material.GetColor("_Color");
                else if (material.HasProperty("_BaseColor")) baseColor = material.GetColor("_BaseColor");
            }
            // Samples a 3 by 3 grid, lifetime and random blend each at 0, 0.5 and 1, multiplying
            // the start colour by the material tint and by colour over lifetime when that module
            // is on; one warm sample makes the system warm unless any sample is purple.
            var gradient = particles.main.startColor;
            var colorOverLifetime = particles.colorOverLifetime;
            bool sawWarm = false;
            bool sawPurple = false;
            for (int lifetime = 0; lifetime <= 2; lifetime++)
                for (int random = 0; random <= 2; random++)
                {
                    var sampled = gradient.Evaluate(lifetime * 0.5f, random * 0.5f) * baseColor;
                    if (colorOverLifetime.enabled) sampled *= colorOverLifetime.color.Evaluate(lifetime * 0.5f, random * 0.5f);
                    sawWarm |= IsWarmColor(sampled);
                    sawPurple |= IsPurpleColor(sampled);
                }
            return sawWarm && !sawPurple;
        }

        /// <summary>
        /// Activates the node and each parent up to and including root; if root is not an ancestor,
        /// the walk continues to the top of the hierarchy.
        /// </summary>
        private static void ActivateFxPath(Transform node, Transform root)
        {
            while (node != null)
            {
                node.gameObject.SetActive(true);
                if (node == root) break;
                node = node.parent;
            }
        }

        /// <summary>
        /// For each mesh, projects its half-extents along three axes into root space and sums their
        /// absolute parts to get the half-size of an axis-aligned box; the mesh with the largest
        /// box volume sets the centre and a diameter of twice its largest half-size. With no mesh
        /// both outputs stay zero.
        /// </summary>
        private static void GetMainVisualBounds(Transform root, out Vector3 center, out float diameter)
        {
            center = Vector3.zero;
            diameter = 0f;
            float largestVolume = 0f;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var bounds = filter.sharedMesh.bounds;
                var localToRoot = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var x = localToRoot.MultiplyVector(Vector3.right * bounds.extents.x);
                var y = localToRoot.MultiplyVector(Vector3.up * bounds.extents.y);
                var z = localToRoot.MultiplyVector(Vector3.forward * bounds.extents.z);
                // Example: half-extents (0.1, 0.5, 0.1) under a 90 degree turn about z become a
                // box half-size of (0.5, 0.1, 0.1).
                var size = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                float volume = size.x * size.y * size.z;
                if (volume <= largestVolume) continue;
                largestVolume = volume;
                center = localToRoot.MultiplyPoint3x4(bounds.center);
                diameter = 2f * Mathf.Max(size.x, size.y, size.z);
            }
        }

        /// <summary>
        /// The projectile is recognised only by its object name, either the registered prefab name
        /// or its instantiated "(Clone)" form.
        /// </summary>
        private static bool IsSummoningProjectile(Projectile projectile)
        {
            var name = projectile.gameObject.name;
            return name == ProjectilePrefab || name == "LoxTeleportBomb_Projectile(Clone)";
        }

        [HarmonyPatch]
        private static class StowedChargeVisualPatch
        {
            private static readonly ConditionalWeakTable<Transform, object> Adjusted = new ConditionalWeakTable<Transform, object>();

            /// <summary>
            /// Tries the six-argument overload first and then the five-argument one; Prepare skips
            /// the whole patch when neither exists.
            /// </summary>
            private static MethodBase FindAttachMethod()
            {
                return AccessTools.Method(typeof(VisEquipment), "AttachItem", new Type[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) })
                       ?? AccessTools.Method(typeof(VisEquipment), "AttachItem", new Type[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool) });
            }

            private static bool Prepare() { return FindAttachMethod() != null; }
            private static MethodBase TargetMethod() { return FindAttachMethod(); }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(VisEquipment __instance, bool __4, GameObject __result)
            {
                // Acts only when the fifth argument, a bool, is true and an object was attached.
                if (!__4 || __result == null) return;
                // Only equipment belonging to a Player is adjusted, since the push direction comes
                // from the player's transform.
                var player = __instance.GetComponentInParent<Player>();
                if (player == null) return;
                foreach (var child in __result.GetComponentsInChildren<Transform>(true))
                {
                    // The weak table records transforms already pushed, so repeated calls never
                    // move the same model twice; entries vanish once the transform object is
                    // collected.
                    if (child.name != "TeleportationBomb_Visual" || Adjusted.TryGetValue(child, out _)) continue;
                    var filter = child.GetComponent<MeshFilter>();
                    var bombCenter = filter != null && filter.sharedMesh != null ? child.TransformPoint(filter.sharedMesh.bounds.center) : child.position;
                    var right = player.transform.right;
                    // The sign of the offset along the player's right axis tells which side the
                    // model is on; example: a model 0.2 to the player's left gives -0.2 and is
                    // moved a further 0.075 to the left.
                    float side = Vector3.Dot(bombCenter - player.transform.position, right);
                    var outward = side < 0f ? -right : right;
                    child.position += outward * StowedClearance;
                    Adjusted.Add(child, new object());
                }
            }
        }

        [HarmonyPatch]
        private static class ChargeTooltipPatch
        {
            /// <summary>
            /// Matched against lines after rich-text tags are removed: localisation tokens first,
            /// then English and Polish display texts.
            /// </summary>
            private static readonly string[] HiddenLabels = new[]
            {
                "$item_onehanded", "$item_blockarmor", "$item_blockpower", "$item_parrybonus", "$item_parryadrenaline", "$item_backstab", "$item_deflection", "$item_knockback",
                "One-handed", "Block armor", "Block power", "Parry bonus", "Parry adrenaline", "Backstab", "Block force", "Knockback",
                "Jednoręczny", "Siła pancerza", "Siła blokowania", "Premia za parowanie", "Adrenalina parowania", "Dźgnięcie w plecy", "Odrzut"
            };
            private static readonly Regex RichText = new Regex("<[^>]+>");

            /// <summary>
            /// Patches every static GetTooltip overload on ItemData that returns a string and takes
            /// an ItemData as its first argument.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var method in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "GetTooltip" || method.ReturnType != typeof(string)) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length != 0 && parameters[0].ParameterType == typeof(ItemDrop.ItemData)) yield return method;
                }
            }

            /// <summary>
            /// Matches by drop prefab name, with or without "(Clone)", or by the shared display
            /// name set in Register.
            /// </summary>
            private static bool IsCharge(ItemDrop.ItemData item)
            {
                if (item == null) return false;
                if (item.m_dropPrefab != null)
                {
                    var prefab = item.m_dropPrefab.name;
                    if (prefab == ItemPrefab || prefab == "LoxTeleportBomb(Clone)") return true;
                }
                return item.m_shared != null && item.m_shared.m_name == "Lox Summoning Charge";
            }

            /// <summary>
            /// True when the line is exactly the label or the label followed by optional spaces and
            /// a colon; example: "Block power: 0" matches "Block power", but "Block powerful" does
            /// not.
            /// </summary>
            private static bool HasLabel(string line, string label)
            {
                if (string.IsNullOrEmpty(label)) return false;
                if (line.Equals(label, StringComparison.Ordinal)) return true;
                return line.StartsWith(label, StringComparison.Ordinal) && line.Substring(label.Length).TrimStart().StartsWith(":", StringComparison.Ordinal);
            }

            private static bool IsHiddenLine(string line)
            {
                var plain = RichText.Replace(line, "").Trim();
                foreach (var label in HiddenLabels)
                    if (HasLabel(plain, label)) return true;
                return false;
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __0, ref string __result)
            {
                if (!IsCharge(__0) || string.IsNullOrEmpty(__result)) return;
                var lines = new List<string>();
                foreach (var line in __result.Split('\n'))
                    if (!IsHiddenLine(line)) lines.Add(line);
                // Drops every hidden line, rejoins the rest and trims trailing line breaks so no
                // blank line is left at the end.
                __result = string.Join("\n", lines.ToArray()).TrimEnd('\r', '\n');
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ProjectileHitPatch
        {
            /// <summary>
            /// Runs first; returning false skips the game's OnHit for the charge projectile.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Projectile __instance, Collider __0, Vector3 __1, Character ___m_owner, ref bool ___m_didHit)
            {
                if (!IsSummoningProjectile(__instance)) return true;

                var netView = __instance.GetComponent<ZNetView>();
                // Only the network owner handles the hit, and only once; returning false
                // everywhere else means non-owners never run OnHit for this projectile.
                if ((netView == null || !netView.IsValid() || !netView.IsOwner()) || ___m_didHit) return false;
                // Contact with the thrower's own body is ignored without marking a hit, so the
                // projectile keeps flying.
                if (__0 != null && ___m_owner != null
                    && (__0.GetComponentInParent<Character>() == ___m_owner || __0.transform.IsChildOf(___m_owner.transform)))
                    return false;

                // Marked before the summon so a failing request still counts as the single hit.
                ___m_didHit = true;
                try
                {
                    var owner = ___m_owner as Player;
                    // Only the local player's own throws send a summon request; other owners just
                    // lose the projectile.
                    if (owner != null && owner == Player.m_localPlayer)
                    {
                        var hit = __1;
                        // The request position is raised half a unit above the impact point.
                        hit.y += 0.5f;
                        LoxTeleportNetwork.RequestSummon(owner, hit);
                    }
                }
                catch (Exception e) { Debug.LogError("Lox Saddle Bags: Summoning charge failed: " + e); }
                finally
                {
                    // The projectile is always removed, even after an exception: through ZNetScene
                    // when one exists, otherwise by Unity's Destroy.
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                    else UnityEngine.Object.Destroy(__instance.gameObject);
                }
                return false;
            }
        }
    }
}
