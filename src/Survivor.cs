/*
 * Builds and registers a playable survivor by cloning the Commando body, swapping its model for
 * two skin prefabs from an embedded asset bundle, and wiring the camera, aim, hurtbox, skills, AI
 * master and lobby display before adding each piece through R2API's ContentAddition. Initialize
 * must run before Load, because Load reads the bundle that Initialize sets. A Harmony postfix on
 * BuffDisplay.Update attaches a SoulHud, which refreshes at most every 0.2 seconds and draws
 * localized bonus lines from SoulSummary above the soul buff icon. GrantStartingCannon gives one
 * Plugin.Item per master on the server, and a marker component stops it from repeating.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using System.Globalization;
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace SennaRelicCannon
{
    internal static class SennaSurvivor
    {
        /// <summary>
        /// Set only by Initialize, so Load works only after Initialize has run.
        /// </summary>
        static AssetBundle bundle;
        /// <summary>
        /// Matches on the name token, not a body index, so any body carrying this token counts.
        /// Unity's bool conversion rejects null or destroyed bodies.
        /// </summary>
        internal static bool IsSenna(CharacterBody body)
        {
            return body && body.baseNameToken == "SENNA_SURVIVOR_NAME";
        }
        internal static T Load<T>(string path) where T : UnityEngine.Object
        {
            return bundle.LoadAsset<T>(path);
        }
        internal static void Initialize(ConfigFile config)
        {
            // The embedded resource is copied into memory because AssetBundle.LoadFromMemory takes
            // a byte array, not a stream.
            using (var stream = Assets.Resource("Survivor.bundle")) using (var memory = new MemoryStream())
            {
                    stream.CopyTo(memory);
                    bundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }
            // Stops registration here, before any half-built prefab is added to the content lists.
            if (!bundle) throw new InvalidDataException("Senna survivor AssetBundle failed to load");
            SennaParticles.Initialize();
            // The Commando clone supplies the networking, motor, state machines and skill locator.
            // The stats below replace its values.
            var body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), "SennaBody");
            var cb = body.GetComponent<CharacterBody>();
            cb.baseNameToken = "SENNA_SURVIVOR_NAME";
            cb.subtitleNameToken = "SENNA_SURVIVOR_SUBTITLE";
            cb.portraitIcon = Assets.Icon("Portrait0.png").texture;
            cb.bodyColor = new Color(.2f,.9f,.7f);
            cb.baseMaxHealth = 110f; cb.levelMaxHealth = 33f; cb.baseDamage = 12f; cb.levelDamage = 2.4f; cb.baseRegen = 1f; cb.levelRegen = .2f;
            cb.baseCrit = cb.levelCrit = 0f;
            cb.baseMoveSpeed = 7f;
            // Turning automatic level stats off keeps the explicit per-level values set above.
            cb.baseAttackSpeed = 1f; cb.autoCalculateLevelStats = false; cb.rootMotionInMainState = false;
            var locator = body.GetComponent<ModelLocator>();
            // The Commando model is kept until later: its item display rules are copied and its
            // ChildLocator is passed to SennaSockets before the model is destroyed.
            var commandoModel = locator.modelTransform.gameObject;
            var itemDisplays = UnityEngine.Object.Instantiate(commandoModel.GetComponent<CharacterModel>().itemDisplayRuleSet);
            itemDisplays.name = "idrsSenna";
            var childLocator = commandoModel.GetComponent<ChildLocator>();
            // Clears the locator so it does not point at the Commando model or force its animator
            // while the new model is built.
            locator.modelTransform = null; locator.forcedAnimatorAtStart = null;
            var cameraPivot = new GameObject("SennaCameraPivot").transform; cameraPivot.SetParent(body.transform, false);
            cameraPivot.localPosition = new Vector3(0f,1f,0f);
            body.GetComponent<CameraTargetParams>().cameraPivotTransform = cameraPivot;
            var aim = new GameObject("SennaAimOrigin").transform; aim.SetParent(body.transform, false);
            aim.localPosition = new Vector3(0f,.6f,0f); cb.aimOriginTransform = aim;
            var model = new GameObject("mdlSenna");
            // The model stays inactive while components are added, so their Awake is deferred
            // until it is activated after all fields are filled.
            model.SetActive(false);
            model.transform.SetParent(locator.modelBaseTransform, false);
            model.transform.localPosition = Vector3.zero;
            locator.modelTransform = model.transform;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = cb; characterModel.itemDisplayRuleSet = itemDisplays;
            // Every bundle material is rebuilt on this shader, carrying over only its name and
            // main texture.
            var shader = Shader.Find("Hopoo Games/Deferred/Standard");
            if (!shader) throw new InvalidOperationException("RoR2 character shader missing");
            var skins = new List<GameObject>();
            var rendererSets = new List<CharacterModel.RendererInfo[]>();
            // Order matters: index 0 (Base) becomes the default renderers, the initially active
            // skin and the first SkinDef.
            foreach (var assetName in new[] { "Base", "TrueDamage" })
            {
                var prefab = bundle.LoadAsset<GameObject>("Assets/SennaSurvivor/" + assetName + ".prefab");
                if (!prefab) throw new InvalidDataException("Missing original Senna skin: " + assetName);
                var skin = UnityEngine.Object.Instantiate(prefab, model.transform);
                skin.name = assetName;
                skins.Add(skin);
                var renderers = new List<CharacterModel.RendererInfo>();
                foreach (var renderer in skin.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var retargetedMaterials = renderer.sharedMaterials.Select(sourceMaterial => new Material(shader) {
                        name = sourceMaterial.name + "_RoR2",
                        mainTexture = sourceMaterial.mainTexture
                    }).ToArray();
                    // Each property is set only if the shader exposes it. The emission texture
                    // reuses the main texture with white tint, so the skin glows in its own
                    // colors.
                    foreach (var material in retargetedMaterials)
                    {
                        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                        if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.3f);
                        if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", material.mainTexture);
                        if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
                        SennaEffects.Brighten(material);
                    }
                    renderer.sharedMaterials = retargetedMaterials;
                    // Makes skinned meshes recompute their bounds every frame, so they are not
                    // culled when they move outside their precomputed bounds.
                    renderer.updateWhenOffscreen = true;
                    // Only the first material slot is recorded as the default material for each
                    // renderer.
                    renderers.Add(new CharacterModel.RendererInfo {
                        renderer = renderer,
                        defaultMaterial = retargetedMaterials[0],
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        hideOnDeath = false
                    });
                }
                // A skin without skinned renderers would register empty renderer infos, so it
                // fails here instead.
                if (renderers.Count == 0) throw new InvalidDataException("Senna skin has no skinned renderers: " + assetName);
                rendererSets.Add(renderers.ToArray());
            }
            characterModel.baseRendererInfos = rendererSets[0];
            // The capsule is centered 1 unit up with height 1.8, so it spans from 0.1 to 1.9 above
            // the model base, with a radius of 0.4.
            var hurtboxObject = new GameObject("MainHurtbox");
            hurtboxObject.transform.SetParent(model.transform, false); hurtboxObject.transform.localPosition = Vector3.up;
            hurtboxObject.layer = LayerIndex.entityPrecise.intVal;
            var collider = hurtboxObject.AddComponent<CapsuleCollider>(); collider.radius = .4f; collider.height = 1.8f;
            var group = model.AddComponent<HurtBoxGroup>();
            var hurtbox = hurtboxObject.AddComponent<HurtBox>(); hurtbox.healthComponent = body.GetComponent<HealthComponent>(); hurtbox.hurtBoxGroup = group; hurtbox.isBullseye = true; hurtbox.indexInGroup = 0;
            // The single hurtbox is both the main hurtbox and the only bullseye, which matches
            // bullseyeCount 1.
            group.hurtBoxes = new[] { hurtbox }; group.mainHurtBox = hurtbox; group.bullseyeCount = 1;
            // Turning drives the model base directly. The animator and root-motion links are
            // cleared because the new model has no Commando animator.
            var direction = body.GetComponent<CharacterDirection>(); direction.targetTransform = locator.modelBaseTransform;
            direction.overrideAnimatorForwardTransform = null; direction.modelAnimator = null;
            direction.rootMotionAccumulator = null; direction.driveFromRootRotation = false;
            // Creates one SkinDef per skin prefab, each activating only its own child object.
            var skinController = model.AddComponent<ModelSkinController>(); skinController.skins = new SkinDef[skins.Count];
            for (var i = 0; i < skins.Count; ++i)
            {
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "Senna" + skins[i].name; skin.nameToken = "SENNA_SKIN_" + skins[i].name.ToUpperInvariant();
                // Index 0 uses Portrait0 and index 1 uses Portrait1. Any further index would use
                // Portrait10.
                skin.icon = Assets.Icon(i == 0 ? "Portrait0.png" : i == 1 ? "Portrait1.png" : "Portrait10.png"); skin.rootObject = model;
                skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>(); skin.skinDefParams.rendererInfos = rendererSets[i];
                // For i = 1, Base gets shouldActivate false and TrueDamage gets true.
                skin.skinDefParams.gameObjectActivations = skins.Select((obj, index) => new SkinDefParams.GameObjectActivation { gameObject = obj, shouldActivate = index == i }).ToArray();
                skinController.skins[i] = skin;
            }
            // Matches the scene state to skin 0 before the model is shown.
            for (var i = 0; i < skins.Count; ++i) skins[i].SetActive(i == 0);
            // SennaSockets receives the Commando ChildLocator while it still exists, because the
            // next line destroys the Commando model.
            model.AddComponent<SennaSockets>().Configure(childLocator, skins.Select(s => s.transform).ToArray());
            UnityEngine.Object.DestroyImmediate(commandoModel);
            model.AddComponent<SennaAnimation>();
            model.SetActive(true);
            // Body state machines start in and return to GenericCharacterMain, replacing
            // Commando's main state.
            foreach (var machine in body.GetComponents<EntityStateMachine>()) if (machine.customName == "Body")
                machine.initialStateType = machine.mainStateType = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterMain));
            var stateMachines = body.GetComponents<EntityStateMachine>();
            // Rewrites the private stateMachines array through reflection so the network component
            // lists every state machine now on the body.
            AccessTools.Field(typeof(NetworkStateMachine), "stateMachines").SetValue(body.GetComponent<NetworkStateMachine>(), stateMachines);
            ConfigureSkills(body);
            SennaEffects.Initialize();
            SennaProjectile.Initialize();
            ContentAddition.AddBody(body);
            // The cloned monster master points at this body, so AI-controlled copies spawn it.
            var master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster"), "SennaMonsterMaster");
            master.GetComponent<CharacterMaster>().bodyPrefab = body;
            ContentAddition.AddMaster(master);

            // The lobby display is a copy of the finished model, stored under Assets.Storage. It
            // is cut off from the body and stripped of the hurtbox group, the hurtbox object and
            // WeaponVisual before activation.
            var display = UnityEngine.Object.Instantiate(model, Assets.Storage);
            display.name = "SennaDisplay"; display.GetComponent<CharacterModel>().body = null;
            UnityEngine.Object.DestroyImmediate(display.GetComponent<HurtBoxGroup>()); UnityEngine.Object.DestroyImmediate(display.transform.Find("MainHurtbox").gameObject); UnityEngine.Object.DestroyImmediate(display.GetComponent<WeaponVisual>());
            display.SetActive(true);
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "SennaSurvivor"; survivor.bodyPrefab = body; survivor.displayPrefab = display;
            survivor.displayNameToken = "SENNA_SURVIVOR_NAME"; survivor.descriptionToken = "SENNA_SURVIVOR_DESC";
            survivor.outroFlavorToken = "SENNA_SURVIVOR_OUTRO"; survivor.mainEndingEscapeFailureFlavorToken = "SENNA_SURVIVOR_OUTRO";
            // The survivor takes the body's color and is placed in character select by sort value
            // 21.
            survivor.primaryColor = cb.bodyColor; survivor.desiredSortPosition = 21f;
            ContentAddition.AddSurvivorDef(survivor);
            Plugin.Log.LogInfo("Senna survivor registered: Classic / True Damage. High Noon assets preserved separately.");
        }
        /// <summary>
        /// Entity states are registered first so the SkillDefs built below can reference them. Each
        /// slot then gets its own SkillDef.
        /// </summary>
        static void ConfigureSkills(GameObject prefab)
        {
            ContentAddition.AddEntityState<SennaAttack>(out _);
            ContentAddition.AddEntityState<SennaQ>(out _);
            ContentAddition.AddEntityState<SennaW>(out _);
            ContentAddition.AddEntityState<SennaE>(out _);
            ContentAddition.AddEntityState<SennaR>(out _);
            var skills = prefab.GetComponent<SkillLocator>();
            Configure(skills.primary, typeof(SennaAttack), "ATTACK", "Souls.png", 0f, false);
            Configure(skills.secondary, typeof(SennaW), "W", "W.png", 12f, true);
            Configure(skills.utility, typeof(SennaE), "E", "Veil.png", Rules.SennaECooldown, true);
            Configure(skills.special, typeof(SennaR), "R", "R.png", 20f, true);
        }
        /// <summary>
        /// Builds a single-stock SkillDef and a one-variant SkillFamily, then sets the slot's
        /// private _skillFamily field through reflection. For token "W", the names are SennaW,
        /// SENNA_SKILL_W and SENNA_SKILL_W_DESC.
        /// </summary>
        static void Configure(GenericSkill skill, Type state, string token, string icon, float cooldown, bool keyPress)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "Senna" + token; def.skillNameToken = "SENNA_SKILL_" + token; def.skillDescriptionToken = "SENNA_SKILL_" + token + "_DESC";
            def.icon = Assets.Icon(icon); def.activationState = new EntityStates.SerializableEntityStateType(state);
            // SennaE runs on the Body machine, forces sprint, does not cancel it and is not a
            // combat skill. All other skills run on the Weapon machine and cancel sprint.
            def.activationStateMachineName = state == typeof(SennaE) ? "Body" : "Weapon"; def.cancelSprintingOnActivation = state != typeof(SennaE);
            def.forceSprintDuringState = state == typeof(SennaE);
            def.baseMaxStock = 1; def.rechargeStock = 1; def.requiredStock = 1; def.stockToConsume = 1;
            // The cooldown starts when the state ends, and the stock is full as soon as the skill
            // is assigned.
            def.baseRechargeInterval = cooldown; def.beginSkillCooldownOnSkillEnd = true; def.fullRestockOnAssign = true;
            def.isCombatSkill = state != typeof(SennaE); def.mustKeyPress = keyPress;
            // The primary can be interrupted by anything. The other skills yield only to Skill
            // priority or higher.
            def.interruptPriority = state == typeof(SennaAttack) ? EntityStates.InterruptPriority.Any : EntityStates.InterruptPriority.Skill;
            ContentAddition.AddSkillDef(def);
            var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = "Senna" + token + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new RoR2.ViewablesCatalog.Node(def.skillNameToken, false, null) } };
            ContentAddition.AddSkillFamily(family);
            AccessTools.Field(typeof(GenericSkill), "_skillFamily").SetValue(skill, family);
        }
        internal static void GrantStartingCannon(CharacterBody body)
        {
            // Server only. The SennaStarter marker on the master limits the grant to one per
            // master, even across body respawns.
            if (!NetworkServer.active || !IsSenna(body) || !body.master || !body.inventory || body.master.GetComponent<SennaStarter>()) return;
            body.master.gameObject.AddComponent<SennaStarter>();
            // The item is given only when the body holds none, so an inherited item is not
            // doubled.
            if (Plugin.Count(body) == 0) body.inventory.GiveItem(Plugin.Item.itemIndex, 1);
        }
    }

    /// <summary>
    /// Empty marker component. Its presence on a master records that the starting grant has run.
    /// </summary>
    internal sealed class SennaStarter : MonoBehaviour { }

    [HarmonyPatch(typeof(RoR2.UI.BuffDisplay), "Update")]
    internal static class SoulHudPatch
    {
        /// <summary>
        /// Runs after every BuffDisplay.Update. ___source reads the display's private source field.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(RoR2.UI.BuffDisplay __instance, CharacterBody ___source)
        {
            var hud = __instance.GetComponent<SoulHud>();
            // The HUD is added only once the source holds the item. After that it is refreshed
            // every time, so it can hide itself.
            if (!hud && Plugin.Count(___source) > 0)
                hud = __instance.gameObject.AddComponent<SoulHud>();
            if (hud)
                hud.Refresh(___source);
        }
    }

    internal sealed class SoulHud : MonoBehaviour
    {
        TextMeshProUGUI label;
        RectTransform labelRect;
        /// <summary>
        /// An unscaled-time deadline, so pausing or time scaling does not stall refreshes.
        /// </summary>
        float nextRefresh;
        CharacterBody lastSource;

        internal void Refresh(CharacterBody body)
        {
            var items = Plugin.Count(body);
            // Hides the label and forgets the source, so the next valid body refreshes at once.
            if (items <= 0 || !body || !body.healthComponent || !body.healthComponent.alive)
            {
                if (label) label.gameObject.SetActive(false);
                lastSource = null;
                return;
            }
            // Throttles to one refresh per 0.2 s for the same body, while a new body refreshes
            // immediately. After a refresh at t = 10.0, calls at 10.1 skip and the call at 10.2
            // runs.
            if (lastSource == body && Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            lastSource = body;

            var list = (RectTransform)transform;
            RoR2.UI.BuffIcon soulIcon = null;
            // Takes the first active buff icon showing Plugin.Souls.
            foreach (var icon in GetComponentsInChildren<RoR2.UI.BuffIcon>(false))
                if (icon.buffDef == Plugin.Souls)
                {
                    soulIcon = icon;
                    break;
                }
            if (!label)
            {
                var host = new GameObject("SennaSoulBonuses", typeof(RectTransform));
                labelRect = host.GetComponent<RectTransform>(); labelRect.SetParent(transform, false);
                // Anchoring at the list pivot with a zero pivot makes anchoredPosition the label's
                // bottom-left corner inside a 360×100 box.
                labelRect.anchorMin = labelRect.anchorMax = list.pivot; labelRect.pivot = Vector2.zero; labelRect.sizeDelta = new Vector2(360f, 100f);
                label = host.AddComponent<RoR2.UI.HGTextMeshProUGUI>();
                // Copies the font from the soul icon's stack count text, or from any text child if
                // there is no icon.
                var reference = soulIcon ? soulIcon.stackCount : GetComponentInChildren<TextMeshProUGUI>();
                if (reference) { label.font = reference.font; label.fontSharedMaterial = reference.fontSharedMaterial; }
                label.fontSize = 14f; label.enableAutoSizing = false; label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow; label.alignment = TextAlignmentOptions.BottomLeft;
                label.color = new Color(.8f, 1f, .94f); label.outlineColor = Color.black; label.outlineWidth = .2f; label.raycastTarget = false;
            }
            // Converts the soul icon's top-left corner into the list's local space, falling back
            // to the list's own top-left. The label sits 8 units above it and grows upward from
            // its bottom-left alignment.
            var point = soulIcon ? list.InverseTransformPoint(soulIcon.rectTransform.TransformPoint(new Vector3(soulIcon.rectTransform.rect.xMin, soulIcon.rectTransform.rect.yMax))) : new Vector3(list.rect.xMin, list.rect.yMax);
            labelRect.anchoredPosition = new Vector2(point.x, point.y + 8f);
            if (RoR2.UI.HGTextMeshProUGUI.defaultLanguageFont && label.font != RoR2.UI.HGTextMeshProUGUI.defaultLanguageFont)
                label.font = RoR2.UI.HGTextMeshProUGUI.defaultLanguageFont;
            var language = RoR2.Language.currentLanguage; var culture = CultureInfo.InvariantCulture;
            // The game's language name is used as a culture name, with "ua" mapped to "uk-UA".
            // Unknown names keep the invariant culture.
            if (language != null) try { culture = CultureInfo.GetCultureInfo(language.name == "ua" ? "uk-UA" : language.name); } catch (CultureNotFoundException) { }
            var text = SoulSummary.Format(body.GetBuffCount(Plugin.Souls), items, body.crit, token => RoR2.Language.GetString(token), culture);
            if (SennaSurvivor.IsSenna(body) && body.modelLocator && body.modelLocator.modelTransform)
            {
                var controller = body.GetComponent<SennaController>();
                // Shows progress through a cycle of three shots. For example, 7 completed shots
                // gives "Q: 1/3".
                if (controller) text += "\nQ: " + controller.CompletedShots % 3 + "/3";
            }
            // Setting text only on change avoids rebuilding the text mesh on every refresh.
            if (label.text != text) label.SetText(text);
            label.gameObject.SetActive(true);
        }
        void OnDisable()
        {
            // Clearing lastSource makes the first refresh after re-enabling bypass the throttle.
            if (label) label.gameObject.SetActive(false);
            lastSource = null;
        }
        void OnDestroy()
        {
            // The label is a separate object owned by this component, so it is destroyed along
            // with it.
            if (label) Destroy(label.gameObject);
        }
    }

    internal static class SoulSummary
    {
        /// <summary>
        /// Pairs four bonus values with four tokens by index. Each token's localized string is used
        /// as a format string, with the value inserted as {0}.
        /// </summary>
        internal static string Format(int souls, int items, float totalCrit, Func<string, string> localize, IFormatProvider culture)
        {
            var values = new[] {
                Rules.DamageBonus(souls, items),
                Rules.CritBonus(souls, items),
                Rules.RangeBonus(souls, items),
                Rules.Lifesteal(totalCrit) * 100f
            };
            var tokens = new[] { "SENNA_HUD_DAMAGE", "SENNA_HUD_CRIT", "SENNA_HUD_RANGE", "SENNA_HUD_LIFESTEAL" };
            var lines = new string[tokens.Length];
            // Numbers are formatted with "0.##" in the given culture: 3.14159 becomes "3.14" and
            // 10 stays "10".
            for (var i = 0; i < lines.Length; ++i) lines[i] = string.Format(culture, localize(tokens[i]), values[i].ToString("0.##", culture));
            return string.Join("\n", lines);
        }
    }
}
