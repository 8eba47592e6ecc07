/*
 * Installs Harmony patches on the game and on several optional plugins when the plugin wakes, and
 * keeps the state those patches share in static fields. The game-side patches raise the truck
 * charging station's capacity, show Spanish labels and redraw the upgrade panel, swap the bunker's
 * extraction points, and restore a missing grab force. The plugin-side patches adjust shop stock,
 * repair Steam connection indexes and re-encode PCM audio; each first checks that its plugin is
 * present and that the expected method or version is there, and logs a warning otherwise. A
 * separate group pays host-side bounties for kills after every extraction point of a round is
 * done, capped by a share of the extracted haul. It mirrors each payout to clients through a
 * REPOLib networked event and lists payouts and player departures in a short-lived corner overlay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace IXVARO.REPO
{
    /// <summary>
    /// The hard dependency is needed for NetworkedEvent and NetworkingEvents. The soft dependencies
    /// make BepInEx load those plugins first when they are installed, so Chainloader.PluginInfos
    /// already holds them when Awake looks them up.
    /// </summary>
    [BepInPlugin(PluginId, "IXVARO Profile Fixes", "1.6.1")]
    [BepInDependency("REPOLib", "4.3.0")]
    [BepInDependency("Swaggies.LevelScaling", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("REPO_All_Shop_Items_in_Level",
        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zichen.shopplus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ricketywrecked.repo.latejoinplus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.reposteamnetworking", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TFS_Mimics", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ProfileFixes : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony id for most patches; the reward and truck-charge groups add a suffix so each
        /// group can be unpatched alone when its install fails.
        /// </summary>
        private const string PluginId = "IXVARO.REPO.ProfileFixes";
        /// <summary>
        /// Replaces the 100 constants in the game's charging code, so a full station holds 200
        /// energy.
        /// </summary>
        private const int TruckChargeCapacity = 200;
        /// <summary>
        /// Written over the per-crystal gain that ExtractionPoint adds when purchased crystals are
        /// taken from the shop list.
        /// </summary>
        private const int EnergyPerPurchase = 12;
        /// <summary>
        /// Twice this value (20) replaces maxCrystals as the upper bound of the clamp that limits
        /// crystal counts.
        /// </summary>
        private const int NativeCrystalSlots = 10;
        /// <summary>
        /// Upper limit on the empty slots AddReserveCrystalSlots puts in front of the station's
        /// crystal list.
        /// </summary>
        private const int ReserveCrystalSlots = 10;

        /// <summary>
        /// Cached tower template taken from the Arctic extraction modules; stays null when none was
        /// found.
        /// </summary>
        private static ExtractionHalloweenTower bunkerTowerTemplate;
        /// <summary>
        /// Set on the first lookup, so a failed search, which caches null, is not repeated and
        /// warns only once.
        /// </summary>
        private static bool lookedForBunkerTower;
        /// <summary>
        /// Upper end of every bounty config range, and the largest reward a client accepts from the
        /// host.
        /// </summary>
        private const int MaxConfiguredBounty = 100;
        /// <summary>
        /// The round's bounty budget is the extracted haul divided by this in integer thousands;
        /// for example 37 extracted gives a budget of 9.
        /// </summary>
        private const int HaulDivisor = 4;
        /// <summary>
        /// Used as the REPOLib event name and sent again as the first payload element, which
        /// ReceiveBounty checks.
        /// </summary>
        private const string BountyEventName = "IXVARO.Bounty.v2";
        /// <summary>
        /// Most notice lines shown at once; ShowNotice drops the oldest when a fourth arrives.
        /// </summary>
        private const int NoticeLimit = 3;
        /// <summary>
        /// These field refs stay null until InstallPostExtractionRewards binds them; the bounty
        /// patches are only installed after that binding succeeds.
        /// </summary>
        private static AccessTools.FieldRef<EnemyHealth, bool> enemyDead;
        private static AccessTools.FieldRef<EnemyHealth, bool> enemyDying;
        private static AccessTools.FieldRef<RoundDirector, int> points;
        private static AccessTools.FieldRef<RoundDirector, int> pointsCompleted;
        private static AccessTools.FieldRef<ExtractionPoint, int> extractionHaul;
        private static AccessTools.FieldRef<EnemyParent, EnemyParent.Difficulty> enemyDifficulty;
        /// <summary>
        /// Plugin instance used by the static bounty patches; cleared in OnDestroy.
        /// </summary>
        private static ProfileFixes rewardPlugin;
        /// <summary>
        /// The RoundDirector the counters below belong to; a different instance resets them in
        /// RecordPaidExtraction.
        /// </summary>
        private static RoundDirector rewardRound;
        /// <summary>
        /// Number of completed extraction points already counted for rewardRound.
        /// </summary>
        private static int recordedExtractions;
        /// <summary>
        /// Sum of counted extraction hauls, in thousands.
        /// </summary>
        private static long extractedThousands;
        /// <summary>
        /// Bounty already paid this round, in thousands; it never exceeds extractedThousands /
        /// HaulDivisor.
        /// </summary>
        private static long paidThousands;
        /// <summary>
        /// Null when REPOLib did not register the event, and then payouts are shown only on the
        /// host.
        /// </summary>
        private NetworkedEvent bountyEvent;
        private ConfigEntry<int> lowBounty;
        private ConfigEntry<int> mediumBounty;
        private ConfigEntry<int> highBounty;
        private ConfigEntry<int> repeatPercentage;
        /// <summary>
        /// Created lazily by CreateNoticeCanvas on the first notice.
        /// </summary>
        private TextMeshProUGUI noticeText;
        private CanvasGroup noticeGroup;
        /// <summary>
        /// Running ExpireNotices coroutine, or null when none runs; ShowNotice uses this to start
        /// only one.
        /// </summary>
        private Coroutine noticeExpiry;
        private static ManualLogSource log;
        /// <summary>
        /// Component type from the shop plugin's assembly, attached to volumes to mark them used.
        /// </summary>
        private static Type usedVolumeMarker;
        /// <summary>
        /// Keys are the game's upgrade stat keys, matched exactly; TranslateUpgradeName uses them
        /// only under a Spanish locale.
        /// </summary>
        static readonly Dictionary<string, string> SpanishUpgrades =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["playerUpgradeArmor"] = "Blindaje",
                ["playerUpgradeOvercharge"] = "Sobrecarga",
                ["playerUpgradeEnergyLeech"] = "Drenaje de energía",
                ["playerUpgradeShockGrip"] = "Agarre eléctrico",
                ["playerUpgradeSecondChance"] = "Segunda oportunidad",
                ["playerUpgradePanicResponse"] = "Respuesta de pánico",
                ["playerUpgradePingAnywhere"] = "Marcar a distancia",
                ["playerUpgradePingInfo"] = "Información de marcas"
            };
        /// <summary>
        /// Keys are the English cached item names that TranslateShopName sees for items without a
        /// localized name.
        /// </summary>
        static readonly Dictionary<string, string> SpanishShopNames =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Armor Upgrade"] = "Mejora de blindaje",
                ["Overcharge Upgrade"] = "Mejora de sobrecarga",
                ["Energy Leech Upgrade"] = "Mejora de drenaje de energía",
                ["Shock Grip Upgrade"] = "Mejora de agarre eléctrico",
                ["Second Chance Upgrade"] = "Mejora de segunda oportunidad",
                ["Panic Response Upgrade"] = "Mejora de respuesta de pánico",
                ["Ping Anywhere"] = "Marcar a distancia",
                ["Ping Info"] = "Información de marcas"
            };
        /// <summary>
        /// Case-insensitive keys, so an enemy name differing only in letter case still maps to the
        /// same Spanish name.
        /// </summary>
        static readonly Dictionary<string, string> SpanishEnemies =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Gusher"] = "Géiser",
                ["Roaster"] = "Incinerador",
                ["Lost Droid"] = "Droide perdido",
                ["Lost Destroyer"] = "Destructor perdido",
                ["Soldier"] = "Soldado",
                ["Soldier Ghost"] = "Fantasma del soldado",
                ["Voodoo"] = "Vudú"
            };
        /// <summary>
        /// Last levels shown on the panel; this same instance is also handed to StatsUI as its
        /// playerUpgrades, so it is only cleared and refilled, never replaced.
        /// </summary>
        static readonly Dictionary<string, int> displayedUpgrades = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Reused buffers, so the panel redraw allocates no new collections.
        /// </summary>
        static readonly List<KeyValuePair<string, int>> activeUpgrades = new List<KeyValuePair<string, int>>();
        static readonly List<KeyValuePair<string, int>> displayRows = new List<KeyValuePair<string, int>>();
        static readonly StringBuilder nameText = new StringBuilder();
        static readonly StringBuilder numberText = new StringBuilder();

        /// <summary>
        /// Both pool methods that produce module objects get the same postfix, so pooled and
        /// freshly created modules are handled alike.
        /// </summary>
        private static void InstallBunkerHalloween(Harmony harmony)
        {
            HarmonyMethod patch = new HarmonyMethod(typeof(ProfileFixes), nameof(PrepareBunkerExtraction));
            // Parameter list that picks the overloads taking a name, position and rotation.
            Type[] parameters = { typeof(string), typeof(Vector3), typeof(Quaternion) };
            harmony.Patch(AccessTools.Method(typeof(MultiplayerPool), "SpareTake", parameters), postfix: patch);
            harmony.Patch(AccessTools.Method(typeof(MultiplayerPool), "InstantiateNew", parameters), postfix: patch);
            // Singleplayer start rooms do not go through the multiplayer pool.
            harmony.Patch(AccessTools.Method(typeof(Module), "Awake"),
                postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(PrepareSingleplayerStartRoom)));
        }

        /// <summary>
        /// Handles only modules that are still inactive in the hierarchy, so their components have
        /// not run Awake or Start when the extraction points are swapped.
        /// </summary>
        private static void PrepareBunkerExtraction(GameObject __result)
        {
            if (__result && !__result.activeInHierarchy && __result.GetComponent<Module>())
                ReplaceBunkerExtractionPoints(__result);
        }

        /// <summary>
        /// Only in singleplayer and only for start rooms, since in multiplayer the pool postfix
        /// already covers these modules.
        /// </summary>
        private static void PrepareSingleplayerStartRoom(Module __instance)
        {
            if (GameManager.instance && !GameManager.Multiplayer() &&
                __instance.GetComponent<StartRoom>())
                ReplaceBunkerExtractionPoints(__instance.gameObject);
        }

        /// <summary>
        /// Swaps each extraction point under the module for a copy of the Arctic Halloween tower,
        /// but only while the current level is the bunker.
        /// </summary>
        private static void ReplaceBunkerExtractionPoints(GameObject moduleRoot)
        {
            RunManager run = RunManager.instance;
            if (!run || !run.levelCurrent || run.levelCurrent.name != "Level - Bunker") return;

            // The children array is a snapshot, so destroying entries inside the loop does not
            // disturb it; passing true includes inactive children.
            foreach (ExtractionPoint extraction in moduleRoot.GetComponentsInChildren<ExtractionPoint>(true))
            {
                // An extraction point on the module root is kept, since destroying it would
                // destroy the whole module; one that already is a tower is kept too.
                if (extraction.gameObject == moduleRoot || extraction.GetComponent<ExtractionHalloweenTower>()) continue;
                ExtractionHalloweenTower template = GetBunkerTowerTemplate(run);
                // With no template, the remaining points keep their own extraction behaviour.
                if (!template) return;

                Transform source = extraction.transform;
                // Parented under the same transform without world-position correction, so the
                // local values copied next place it exactly where the old point stood.
                GameObject replacement = Instantiate(template.gameObject, source.parent, false);
                replacement.transform.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
                replacement.transform.localScale = source.localScale;
                // Keeping the sibling index preserves the order of children that the module's
                // other code may walk.
                replacement.transform.SetSiblingIndex(source.GetSiblingIndex());
                replacement.SetActive(source.gameObject.activeSelf);
                // Destroyed immediately, so the old point is gone before the module is activated
                // later in the same frame.
                DestroyImmediate(source.gameObject);
            }
        }

        /// <summary>
        /// Searches the Arctic level's extraction modules once for a prefab whose tower also
        /// carries an ExtractionPoint, and caches the result.
        /// </summary>
        private static ExtractionHalloweenTower GetBunkerTowerTemplate(RunManager run)
        {
            if (lookedForBunkerTower) return bunkerTowerTemplate;
            lookedForBunkerTower = true;

            foreach (Level level in run.levels)
            {
                if (!level || level.name != "Level - Arctic") continue;
                foreach (PrefabRef extractionModule in level.ModulesExtraction1)
                {
                    if (extractionModule == null) continue;
                    // Falls back to loading the module from its resource path when the reference
                    // holds no loaded prefab.
                    GameObject prefab = extractionModule.Prefab ??
                                        Resources.Load<GameObject>(extractionModule.ResourcePath);
                    ExtractionHalloweenTower tower = prefab
                        ? prefab.GetComponentInChildren<ExtractionHalloweenTower>(true) : null;
                    if (tower && tower.GetComponent<ExtractionPoint>())
                    {
                        bunkerTowerTemplate = tower;
                        return tower;
                    }
                }
            }
            log.LogWarning("Redfield Bunker could not find a native Halloween extraction point. Its original extraction stays available.");
            return null;
        }

        // Avoid per-sample allocation while keeping Mimics' PCM16 stream wire-compatible.
        private static void InstallMimicsEncodingFix(Harmony harmony)
        {
            // Installs only for version 1.2.0 exactly; any other version keeps its own encoder.
            if (!Chainloader.PluginInfos.TryGetValue("TFS_Mimics", out PluginInfo info) || !info.Instance ||
                info.Metadata.Version.ToString() != "1.2.0")
                return;

            Type mimics = info.Instance.GetType().Assembly.GetType("TFS_Mimics.TFS_Mimics");
            MethodInfo encode = mimics == null ? null : AccessTools.Method(mimics, "ConvertFloatArrayToByteArray", new[] { typeof(float[]) });
            // Checks the signature, a static float[] to byte[] method, before replacing it, so the
            // prefix's parameters line up.
            if (encode == null || !encode.IsStatic || encode.ReturnType != typeof(byte[]))
            {
                log.LogWarning("The Mimics PCM encoder changed. Its allocation reduction was not installed.");
                return;
            }

            harmony.Patch(encode, prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(EncodeMimicsPcm)));
            log.LogInfo("Mimics PCM encoder avoids allocating per audio sample.");
        }

        /// <summary>
        /// Replaces the encoder, since a false prefix skips the method, by writing two bytes per
        /// sample in the host's byte order, as BitConverter would. For example, on a little-endian
        /// host -1.0f becomes -32767, written as 0x01 then 0x80.
        /// </summary>
        private static bool EncodeMimicsPcm(float[] __0, ref byte[] __result)
        {
            byte[] result = new byte[__0.Length * 2];
            // On a little-endian host the low byte goes first (offset 0); on a big-endian host it
            // goes second.
            int low = BitConverter.IsLittleEndian ? 0 : 1;
            int high = 1 - low;
            for (int i = 0; i < __0.Length; i++)
            {
                // Scales the range -1..1 to -32767..32767, and the cast drops the fraction; for
                // example 0.5f gives 16383.
                short sample = (short)(__0[i] * short.MaxValue);
                int offset = i * 2;
                result[offset + low] = (byte)sample;
                result[offset + high] = (byte)(sample >> 8);
            }
            __result = result;
            return false;
        }

        /// <summary>
        /// Binds the bounty settings and patches inside one try block; any exception unpatches
        /// every reward patch so none is left half installed.
        /// </summary>
        private void InstallPostExtractionRewards()
        {
            Harmony harmony = new Harmony(PluginId + ".PostExtractionRewards");
            try
            {
                // Default first-kill bounties are 2, 3 and 5 thousand for the three difficulty
                // tiers, each limited to 0..100.
                lowBounty = BindBounty("Dificultad 1", 2);
                mediumBounty = BindBounty("Dificultad 2", 3);
                highBounty = BindBounty("Dificultad 3", 5);
                // Share of the first bounty paid again when the same enemy prefab is killed a
                // second time in the round; 0 turns repeat payouts off.
                repeatPercentage = Config.Bind("Recompensas", "Pago repetido (%)", 50,
                    new ConfigDescription("Porcentaje de la recompensa para las muertes posteriores de la misma criatura en el nivel.", new AcceptableValueRange<int>(0, MaxConfiguredBounty)));

                enemyDead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
                // The private field deadImpulse is read as the enemy's dying flag next to its dead
                // flag.
                enemyDying = AccessTools.FieldRefAccess<EnemyHealth, bool>("deadImpulse");
                points = AccessTools.FieldRefAccess<RoundDirector, int>("extractionPoints");
                pointsCompleted = AccessTools.FieldRefAccess<RoundDirector, int>("extractionPointsCompleted");
                extractionHaul = AccessTools.FieldRefAccess<ExtractionPoint, int>("extractionHaul");
                enemyDifficulty = AccessTools.FieldRefAccess<EnemyParent, EnemyParent.Difficulty>("difficulty");

                // Throws through the transpiler when the ExtractionCompleted call site is not
                // found exactly once, which triggers the unpatch below.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ExtractionPoint), nameof(ExtractionPoint.StateComplete)),
                    transpiler: new HarmonyMethod(typeof(ProfileFixes), nameof(TrackPaidExtraction)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(EnemyHealth), nameof(EnemyHealth.DeathRPC), new[] { typeof(Vector3), typeof(PhotonMessageInfo) }),
                    prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(BeforeBountyDeath)),
                    postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(AfterBountyDeath)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom), new[] { typeof(Player) }),
                    postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(ShowDeparture)));

                bountyEvent = new NetworkedEvent(BountyEventName, ReceiveBounty);
                // A REPOLib event that is not in CustomEvents has no event code, so it is dropped
                // and payouts are then only shown locally.
                if (!NetworkingEvents.CustomEvents.Contains(bountyEvent))
                {
                    bountyEvent = null;
                    log.LogError("Post-extraction bounty notifications could not get a REPOLib event code.");
                }
                rewardPlugin = this;
                // Clears round tracking and notices on every scene change.
                SceneManager.activeSceneChanged += ClearBountyScene;
                log.LogInfo("Post-extraction bounties and departure notices registered.");
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                log.LogError($"Post-extraction rewards could not be installed: {exception}");
            }
        }

        private ConfigEntry<int> BindBounty(string tier, int amount)
        {
            // Bounty values are counted in thousands of in-game dollars; ShowBounty multiplies by
            // 1000 for display.
            return Config.Bind("Recompensas", tier, amount,
                new ConfigDescription("Pago inicial en miles de dólares de juego.", new AcceptableValueRange<int>(0, MaxConfiguredBounty)));
        }

        /// <summary>
        /// Adds `this` and a call to RecordPaidExtraction right after the one call to
        /// RoundDirector.ExtractionCompleted, so every completed extraction reports its point.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackPaidExtraction(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo complete = AccessTools.DeclaredMethod(typeof(RoundDirector), nameof(RoundDirector.ExtractionCompleted));
            MethodInfo record = AccessTools.DeclaredMethod(typeof(ProfileFixes), nameof(RecordPaidExtraction));
            List<CodeInstruction> list = instructions.ToList();
            // More or fewer than one call site means the method's layout differs; the exception
            // stops the patch rather than recording twice or never.
            if (list.Count(instruction => instruction.Calls(complete)) != 1) throw new InvalidOperationException("The paid-extraction call site changed.");
            foreach (CodeInstruction instruction in list)
            {
                yield return instruction;
                if (instruction.Calls(complete))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, record);
                }
            }
        }

        /// <summary>
        /// Runs on the host or in singleplayer during a level, and adds each newly completed
        /// extraction point's haul to the round total.
        /// </summary>
        private static void RecordPaidExtraction(ExtractionPoint extraction)
        {
            RoundDirector round = RoundDirector.instance;
            if (!round || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // A new RoundDirector instance means a new level, so every counter and the set of
            // rewarded prefabs start over.
            if (rewardRound != round)
            {
                rewardRound = round;
                recordedExtractions = 0;
                extractedThousands = 0;
                paidThousands = 0;
                rewardedPrefabs.Clear();
            }

            int completed = pointsCompleted(round);
            // Counts a completion only when it is the next expected one; for example, with one
            // recorded, a completed count of 2 is added, while a repeated 1 or a jump to 3 is
            // ignored.
            if (completed != recordedExtractions + 1) return;
            recordedExtractions = completed;
            // A negative haul adds nothing.
            extractedThousands += Math.Max(0, extractionHaul(extraction));
        }

        /// <summary>
        /// Decides before DeathRPC runs whether this death may pay: all extraction points recorded
        /// and completed, budget left, the host side, and the enemy not already dead or dying. The
        /// answer goes to the postfix through __state.
        /// </summary>
        private static void BeforeBountyDeath(EnemyHealth __instance, out bool __state)
        {
            RoundDirector round = RoundDirector.instance;
            __state = rewardPlugin && round && round == rewardRound && points(round) > 0 &&
                      recordedExtractions >= points(round) && pointsCompleted(round) >= points(round) &&
                      paidThousands < extractedThousands / HaulDivisor &&
                      SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer() &&
                      !enemyDead(__instance) && !enemyDying(__instance);
        }

        /// <summary>
        /// Pays only if DeathRPC actually set the dead or dying flag on an enemy the prefix found
        /// eligible.
        /// </summary>
        private static void AfterBountyDeath(EnemyHealth __instance, bool __state)
        {
            if (!__state || (!enemyDead(__instance) && !enemyDying(__instance)) ||
                !PunManager.instance || !StatsManager.instance || !RunManager.instance) return;
            EnemyParent parent = __instance.GetComponentInParent<EnemyParent>(true);
            if (!parent) return;

            string prefab = parent.gameObject.name;
            // Strips the 7-character "(Clone)" suffix, so spawned copies share their prefab's name
            // in rewardedPrefabs.
            if (prefab.EndsWith("(Clone)", StringComparison.Ordinal)) prefab = prefab.Substring(0, prefab.Length - 7);
            int firstReward = rewardPlugin.FirstBounty(prefab, enemyDifficulty(parent));
            int reward = firstReward;
            // A prefab already paid this round gets the repeat share, at least 1 unless the share
            // is 0; for example 5 at 50% pays 2 (integer division), and 5 at 1% pays 1.
            if (firstReward > 0 && rewardedPrefabs.Contains(prefab))
                reward = rewardPlugin.repeatPercentage.Value == 0 ? 0 :
                    Math.Max(1, firstReward * rewardPlugin.repeatPercentage.Value / 100);

            int current = SemiFunc.StatGetRunCurrency();
            // Remaining budget, for example 40 extracted gives 10, minus 8 paid leaves 2, so a
            // reward of 5 pays 2.
            long remainingRoundBudget = extractedThousands / HaulDivisor - paidThousands;
            // The cap at int.MaxValue minus current keeps current + thousands from overflowing.
            int thousands = (int)Math.Min(reward,
                Math.Min(remainingRoundBudget, (long)int.MaxValue - current));
            // Stops when nothing is left to pay or when the stored currency does not read back as
            // the new total, so the counters only advance for money actually added.
            if (thousands <= 0 || SemiFunc.StatSetRunCurrency(current + thousands) != current + thousands) return;
            paidThousands += thousands;
            rewardedPrefabs.Add(prefab);
            // Refreshes the on-screen currency so the new total shows at once.
            if (CurrencyUI.instance) CurrencyUI.instance.FetchCurrency();
            string enemy = GetBountyName(parent);
            log.LogInfo($"Bounty paid: {enemy} +{thousands}K ({paidThousands}/{extractedThousands / HaulDivisor}K).");
            rewardPlugin.ShowBounty(enemy, thousands);
            if (SemiFunc.IsMultiplayer() && rewardPlugin.bountyEvent != null)
            {
                // The completed-level count lets clients ignore payloads from an earlier level.
                object[] data = { BountyEventName, RunManager.instance.levelsCompleted, enemy, thousands };
                rewardPlugin.bountyEvent.RaiseEvent(data, BountyRecipients, SendOptions.SendReliable);
            }
        }

        /// <summary>
        /// Prefab names are checked first, so those enemies get a fixed tier whatever their
        /// difficulty; the rest map Difficulty2 to medium, Difficulty3 to high and anything else to
        /// low.
        /// </summary>
        private int FirstBounty(string prefab, EnemyParent.Difficulty difficulty)
        {
            switch (prefab)
            {
                // These two prefabs never pay a bounty.
                case "Enemy - Gnome": case "Enemy - Bang": return 0;
                case "Enemy - Heart Hugger": return mediumBounty.Value;
                case "Enemy - Head": case "Enemy - Moon": return highBounty.Value;
            }
            switch (difficulty)
            {
                case EnemyParent.Difficulty.Difficulty2: return mediumBounty.Value;
                case EnemyParent.Difficulty.Difficulty3: return highBounty.Value;
                default: return lowBounty.Value;
            }
        }

        /// <summary>
        /// The Moon prefab gets a fixed display name; other enemies use their enemyName, or the
        /// prefab name when that is blank, limited by LimitNoticeName.
        /// </summary>
        private static string GetBountyName(EnemyParent parent)
        {
            string prefab = parent.gameObject.name;
            if (prefab == "Enemy - Moon" || prefab == "Enemy - Moon(Clone)") return "Luna de Zelda";
            return LimitNoticeName(string.IsNullOrWhiteSpace(parent.enemyName) ? prefab : parent.enemyName, "Enemigo");
        }

        /// <summary>
        /// Runs on clients only, and drops any payload that does not come from the current master
        /// client or that arrives outside a level.
        /// </summary>
        private void ReceiveBounty(EventData message)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient ||
                PhotonNetwork.MasterClient?.ActorNumber != message.Sender || !RunManager.instance ||
                !SemiFunc.RunIsLevel()) return;
            // Requires exactly four elements in the host's order (event name, level count, enemy,
            // reward); the reward must lie in 1..100, the range the host can send.
            if (!(message.CustomData is object[] data) || data.Length != 4 ||
                !(data[0] is string eventName) || eventName != BountyEventName ||
                !(data[1] is int level) || level != RunManager.instance.levelsCompleted ||
                !(data[2] is string enemy) || !(data[3] is int reward) || reward <= 0 || reward > MaxConfiguredBounty) return;
            ShowBounty(LimitNoticeName(enemy, "Enemigo"), reward);
        }

        private static void ShowDeparture(Player otherPlayer)
        {
            // Departure notices skip the local player and appear only while still in a room.
            if (rewardPlugin && PhotonNetwork.InRoom && otherPlayer != null && !otherPlayer.IsLocal)
                rewardPlugin.ShowNotice($"<color=#D0C8BD>{LimitNoticeName(otherPlayer.NickName, "Un jugador")} se desconectó</color>");
        }

        /// <summary>
        /// Limits a name to 48 characters and keeps each notice on one line. Angle brackets become
        /// look-alike characters, so TextMeshPro does not read a name as rich-text tags.
        /// </summary>
        private static string LimitNoticeName(string name, string fallback)
        {
            if (string.IsNullOrWhiteSpace(name)) return fallback;
            return name.Substring(0, Math.Min(name.Length, 48))
                .Replace('\r', ' ').Replace('\n', ' ').Replace('<', '‹').Replace('>', '›');
        }

        private void ShowBounty(string enemy, int reward)
        {
            // Formats thousands as whole dollars with the es-AR culture's dot grouping; for
            // example 5 becomes "5.000".
            ShowNotice($"{enemy}   <color=#A9E986>+${(reward * 1000).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))}</color>");
        }

        private void ShowNotice(string text)
        {
            // The overlay is built on the first notice only.
            if (!noticeText) CreateNoticeCanvas();
            if (notices.Count == NoticeLimit) notices.RemoveAt(0);
            notices.Add(new Notice(text));
            RenderNotices();
            // One expiry coroutine serves all notices; a notice added while it runs is picked up
            // by its loop.
            if (noticeExpiry == null) noticeExpiry = StartCoroutine(ExpireNotices());
        }

        /// <summary>
        /// Builds a screen-space overlay under the plugin object that scales from a 1920x1080
        /// reference and ignores raycasts, with one top-right text block for all notices.
        /// </summary>
        private void CreateNoticeCanvas()
        {
            GameObject canvasObject = new GameObject("IXVARO bounty and departure notices",
                typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            canvasObject.transform.SetParent(transform, false);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30;
            noticeGroup = canvasObject.GetComponent<CanvasGroup>();
            noticeGroup.blocksRaycasts = false;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);

            GameObject textObject = new GameObject("Notices", typeof(TextMeshProUGUI));
            textObject.transform.SetParent(canvasObject.transform, false);
            noticeText = textObject.GetComponent<TextMeshProUGUI>();
            // Borrows the font of the game's "Tax Haul" text when that object exists, and
            // otherwise keeps the TextMeshPro default.
            GameObject referenceObject = GameObject.Find("Tax Haul");
            TMP_Text reference = referenceObject ? referenceObject.GetComponent<TMP_Text>() : null;
            if (reference && reference.font) noticeText.font = reference.font;
            noticeText.alignment = TextAlignmentOptions.TopRight;
            noticeText.fontSize = 24;
            noticeText.color = new Color32(255, 245, 230, 255);
            noticeText.richText = true;
            noticeText.raycastTarget = false;
            noticeText.textWrappingMode = TextWrappingModes.NoWrap;
            noticeText.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform rectangle = noticeText.rectTransform;
            // Anchors and pivots at the top-right corner, so the block sits 10 units in from the
            // right edge and 250 down.
            rectangle.anchorMin = rectangle.anchorMax = rectangle.pivot = Vector2.one;
            rectangle.anchoredPosition = new Vector2(-10, -250);
            rectangle.sizeDelta = new Vector2(520, 220);
        }

        /// <summary>
        /// Fades the overlay in over 0.18 s on the realtime clock, so paused time does not stall
        /// it, while it slides 24 units in from the right along an easing curve.
        /// </summary>
        private IEnumerator ExpireNotices()
        {
            float started = Time.realtimeSinceStartup;
            RectTransform position = noticeText.rectTransform;
            while (Time.realtimeSinceStartup - started < 0.18f)
            {
                float amount = Mathf.Clamp01((Time.realtimeSinceStartup - started) / 0.18f);
                noticeGroup.alpha = amount;
                position.anchoredPosition = new Vector2(-10 + 24 * (1 - amount) * (1 - amount), -250);
                yield return null;
            }
            noticeGroup.alpha = 1;
            position.anchoredPosition = new Vector2(-10, -250);
            // Then sleeps until the oldest notice expires, removes every expired one and redraws;
            // the coroutine ends when the list is empty.
            while (notices.Count > 0)
            {
                yield return new WaitForSecondsRealtime(Math.Max(0,
                    notices[0].Until - Time.realtimeSinceStartup));
                notices.RemoveAll(notice => notice.Until <= Time.realtimeSinceStartup);
                RenderNotices();
            }
            noticeExpiry = null;
        }

        private void RenderNotices()
        {
            // Hides the whole canvas when no notice is left.
            noticeText.transform.parent.gameObject.SetActive(notices.Count > 0);
            noticeText.text = string.Join("\n", notices.Select(notice => notice.Text));
        }

        private void ClearBountyScene(Scene previous, Scene next)
        {
            // Forgetting the round means the next extraction resets the counters, so a new level
            // cannot pay from an old budget.
            rewardRound = null; // Round destruction can happen between scene unload and next load.
            // Stopping the coroutine and clearing the list ends any fade part-way, so alpha is set
            // back to 1 before the empty redraw.
            if (noticeExpiry != null) StopCoroutine(noticeExpiry);
            noticeExpiry = null;
            notices.Clear();
            if (noticeText)
            {
                noticeGroup.alpha = 1;
                RenderNotices();
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes so the static scene event no longer holds a destroyed plugin.
            SceneManager.activeSceneChanged -= ClearBountyScene;
            if (rewardPlugin == this) rewardPlugin = null;
        }

        private void Awake()
        {
            // The logger is stored first because every installer below writes to it.
            log = Logger;
            Harmony harmony = new Harmony(PluginId);
            InstallTruckChargeCapacity(harmony);
            InstallSpanishLabels(harmony);
            InstallLateJoinRoomGuard(harmony);
            InstallBunkerExtractionVisual(harmony);
            InstallBunkerHalloween(harmony);
            InstallZeldaMoonGrabForce(harmony);
            InstallShopVariety(harmony);
            InstallUpgradeVolumeTracking(harmony);
            InstallSteamConnectionIndexFix(harmony);
            InstallMimicsEncodingFix(harmony);
            InstallPostExtractionRewards();

            // Lets clients accept the host's cosmetic extraction (see UseHostCosmeticPosition).
            MethodInfo cosmeticExtract = AccessTools.Method(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC));
            harmony.Patch(cosmeticExtract,
                transpiler: new HarmonyMethod(typeof(ProfileFixes), nameof(UseHostCosmeticPosition)));

            // The LevelScaling patches are only installed when that plugin is loaded.
            if (Chainloader.PluginInfos.ContainsKey("Swaggies.LevelScaling"))
            {
                Type patchType = AccessTools.TypeByName("LevelScaling.Patches.EnemyRigidbodyPatch");
                MethodInfo target = AccessTools.Method(patchType, "AwakeP", new[] { typeof(EnemyRigidbody).MakeByRefType() });

                harmony.Patch(target,
                    transpiler: new HarmonyMethod(typeof(ProfileFixes), nameof(GuardMissingGrabForce)));
                Logger.LogInfo("LevelScaling GrabForce guard installed.");
                InstallLevelScalingHealthGuard(harmony);
            }
        }

        /// <summary>
        /// Adds a prefix that skips LevelScaling's health update while no local PlayerAvatar
        /// exists; a changed signature only logs a warning.
        /// </summary>
        private static void InstallLevelScalingHealthGuard(Harmony harmony)
        {
            Type patchType = AccessTools.TypeByName("LevelScaling.Patches.PlayerHealthPatch");
            MethodInfo target = patchType == null ? null : AccessTools.Method(patchType, "UpdateP", new[] { typeof(PlayerHealth).MakeByRefType() });
            if (target == null)
            {
                log.LogWarning("LevelScaling health patch changed. Its local avatar guard was not installed.");
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(HasLocalPlayerAvatar)));
        }

        private static bool HasLocalPlayerAvatar()
        {
            // Uses Unity's object-to-bool conversion, so a destroyed avatar counts as missing and
            // the patched method is skipped.
            return PlayerAvatar.instance;
        }

        // LateJoinPlus estimates free-roam modules even when no session exists.
        private static void InstallLateJoinRoomGuard(Harmony harmony)
        {
            // Skipped when LateJoinPlus is not loaded or has no live instance.
            if (!Chainloader.PluginInfos.TryGetValue("ricketywrecked.repo.latejoinplus", out PluginInfo info) ||
                !info.Instance)
                return;

            MethodInfo tick = info.Instance.GetType().Assembly
                .GetType("LateJoinPlus.Client.ModuleEstimate")?.GetMethod("Tick",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // Requires a static, parameterless void Tick, so the bool prefix can stand in front of
            // it without arguments.
            if (tick == null || tick.ReturnType != typeof(void))
            {
                log.LogWarning("LateJoinPlus module estimation changed. The room guard was not installed.");
                return;
            }

            harmony.Patch(tick, prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(IsInMultiplayerRoom)));
            log.LogInfo("LateJoinPlus module estimation restricted to active multiplayer rooms.");
        }

        private static bool IsInMultiplayerRoom()
        {
            // A false result skips Tick whenever the client is not in a Photon room.
            return PhotonNetwork.InRoom;
        }

        // Gives the Leaf Blower its own stock limit and keeps it out of ground packs;
        // Power Crystal stock is raised by the crystals already purchased.
        private static void InstallShopVariety(Harmony harmony)
        {
            // Skipped when ShopPlus is not loaded; all three methods must be found before any of
            // them is patched.
            if (!Chainloader.PluginInfos.TryGetValue("zichen.shopplus", out PluginInfo info) ||
                info.Instance == null)
                return;

            Type pluginType = info.Instance.GetType();
            MethodInfo limitKey = AccessTools.Method(pluginType, "GetSpecialShopItemLimitKey", new[] { typeof(Item) });
            MethodInfo ground = AccessTools.Method(pluginType, "IsGroundPackItemCandidate", new[] { typeof(Item) });
            MethodInfo applyStock = AccessTools.Method(
                pluginType,
                "TryApplyShopPlusItemLimitOverride",
                new[] { typeof(Item), typeof(int), typeof(int) });

            if (limitKey == null || ground == null || applyStock == null)
            {
                log.LogWarning("ShopPlus stock selection has changed. The crystal and leaf blower adjustments were not installed.");
                return;
            }

            harmony.Patch(limitKey, postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(LimitLeafBlower)));
            harmony.Patch(ground, postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(KeepLeafBlowerOnShelves)));
            harmony.Patch(applyStock, postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(KeepCrystalRestockAvailable)));
        }

        /// <summary>
        /// After ShopPlus applies its stock limit in the shop, raises the crystal's shop maximum by
        /// the crystals bought so far; for example a maximum of 3 after 4 purchases becomes 7.
        /// </summary>
        private static void KeepCrystalRestockAvailable(Item __0)
        {
            if (!__0 || __0.name != "Item Power Crystal" || !SemiFunc.RunIsShop() || !StatsManager.instance) return;
            int purchased = StatsManager.instance.GetItemPurchased(__0);
            // The sum is done in long and capped at int.MaxValue so it cannot wrap.
            __0.maxAmountInShop = (int)Math.Min(int.MaxValue,
                (long)__0.maxAmountInShop + Math.Max(0, purchased));
        }

        private static bool IsLeafBlower(Item item)
        {
            return item && item.name == "Item Leaf Blower";
        }

        /// <summary>
        /// Gives the leaf blower its own limit key, so its stock is counted apart from other items.
        /// </summary>
        private static void LimitLeafBlower(Item __0, ref string __result)
        {
            if (IsLeafBlower(__0)) __result = "tool:leaf-blower";
        }

        /// <summary>
        /// Never a ground-pack candidate, so the leaf blower only appears on shelves.
        /// </summary>
        private static void KeepLeafBlowerOnShelves(Item __0, ref bool __result)
        {
            if (IsLeafBlower(__0)) __result = false;
        }

        // Redfield Bunker's extraction area has no visual; borrow the Arctic extraction area's mesh.
        private static void InstallBunkerExtractionVisual(Harmony harmony)
        {
            // Patches ExtractionPoint.Start as a prefix, so the mesh is in place before the point
            // starts.
            MethodInfo start = AccessTools.Method(typeof(ExtractionPoint), "Start");

            harmony.Patch(start,
                prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(RestoreBunkerExtractionVisual)));
        }

        /// <summary>
        /// Acts only in the bunker, and only when the extraction area has no MeshRenderer yet; it
        /// copies the mesh and rendering settings of the first Arctic extraction area that has both
        /// a mesh and a material.
        /// </summary>
        private static void RestoreBunkerExtractionVisual(ExtractionPoint __instance)
        {
            RunManager run = RunManager.instance;
            GameObject area = __instance.extractionArea;
            if (!run || !run.levelCurrent || run.levelCurrent.name != "Level - Bunker" ||
                !area || area.TryGetComponent(out MeshRenderer _))
                return;

            foreach (Level level in run.levels)
            {
                if (!level || level.name != "Level - Arctic") continue;

                foreach (PrefabRef extractionModule in level.ModulesExtraction1)
                {
                    // Only modules with an already loaded prefab are searched here; resource paths
                    // are not loaded.
                    if (extractionModule == null || !extractionModule.Prefab) continue;
                    GameObject original = extractionModule.Prefab.GetComponentInChildren<ExtractionPoint>(true)?
                        .extractionArea;
                    if (original && original.TryGetComponent(out MeshFilter sourceMesh) &&
                        original.TryGetComponent(out MeshRenderer sourceRenderer) &&
                        sourceMesh.sharedMesh && sourceRenderer.sharedMaterial)
                    {
                        // Reuses an existing MeshFilter and adds one only when missing; the
                        // renderer is always added, since the guard above proved there was none.
                        if (!area.TryGetComponent(out MeshFilter meshFilter))
                            meshFilter = area.AddComponent<MeshFilter>();
                        meshFilter.sharedMesh = sourceMesh.sharedMesh;

                        MeshRenderer renderer = area.AddComponent<MeshRenderer>();
                        renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                        renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                        renderer.receiveShadows = sourceRenderer.receiveShadows;
                        return;
                    }
                }
            }

            log.LogWarning("Redfield Bunker extraction could not find the native extraction-area visual.");
        }

        // Raises the truck charging station's capacity and sets the energy each purchased crystal adds.
        private static void InstallTruckChargeCapacity(Harmony harmony)
        {
            // Every one of these methods gets the constant-rewriting transpiler; a missing one
            // aborts the whole group.
            MethodInfo[] natives =
            {
                AccessTools.Method(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInShopList"),
                AccessTools.Method(typeof(ExtractionPoint), "DestroyAllPhysObjectsInShoppingList"),
                AccessTools.Method(typeof(ChargingStation), "Start"),
                AccessTools.Method(typeof(ChargingStation), "ChargeItems"),
                AccessTools.Method(typeof(ChargingStation), "ChargingStationSegmentChangedRPC"),
                AccessTools.Method(typeof(ChargingStation), "CrystalsItShouldHave")
            };
            HarmonyMethod constants = new HarmonyMethod(typeof(ProfileFixes), nameof(ExpandChargeConstants));
            // A separate Harmony id, so on failure only these transpilers are removed and the
            // plugin's other patches stay.
            Harmony overrides = new Harmony(harmony.Id + ".TruckCharge");
            List<MethodBase> appliedOverrides = new List<MethodBase>(natives.Length);

            try
            {
                foreach (MethodInfo native in natives)
                {
                    if (native == null) throw new MissingMethodException("A native truck-charge method is missing.");
                    overrides.Patch(native, transpiler: constants);
                    appliedOverrides.Add(native);
                }
                log.LogInfo($"Truck charge reserve installed: {TruckChargeCapacity} energy, {EnergyPerPurchase} per purchased crystal.");
            }
            catch (Exception exception)
            {
                // Removes only the transpilers already applied, leaving the game's charging
                // behaviour intact.
                foreach (MethodBase native in appliedOverrides)
                    overrides.Unpatch(native, HarmonyPatchType.Transpiler, overrides.Id);
                log.LogError($"Truck charge reserve could not be installed. Native charging remains enabled. {exception}");
            }
        }

        /// <summary>
        /// Adds empty slots at the front of the crystal list when the charge needs more crystals
        /// than are present, at most ReserveCrystalSlots. For example, a charge of 200 at 20 per
        /// crystal with 6 crystals needs 10, so 4 nulls are inserted at indexes 0..3.
        /// </summary>
        private static void AddReserveCrystalSlots(List<Transform> crystals, int chargeTotal, int energyPerCrystal)
        {
            int occupied = crystals.Count;
            int required = Mathf.CeilToInt((float)chargeTotal / energyPerCrystal);
            int reserve = Mathf.Clamp(required - occupied, 0, ReserveCrystalSlots);
            for (int i = 0; i < reserve; i++) crystals.Insert(i, null);
        }

        /// <summary>
        /// Rewrites each charging method's capacity constants and counts them against a per-method
        /// total, so a change in the game's code fails the install instead of patching only part of
        /// it.
        /// </summary>
        private static IEnumerable<CodeInstruction> ExpandChargeConstants(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> expanded = new List<CodeInstruction>(instructions);
            int replaced = 0;
            for (int i = 0; i < expanded.Count; i++)
            {
                CodeInstruction instruction = expanded[i];
                // 200 does not fit in the signed byte operand of ldc.i4.s, so the opcode changes
                // to the full ldc.i4 form.
                if (instruction.opcode == OpCodes.Ldc_I4_S && instruction.operand is sbyte byteValue && byteValue == 100)
                {
                    instruction.opcode = OpCodes.Ldc_I4;
                    instruction.operand = TruckChargeCapacity;
                    replaced++;
                    continue;
                }
                // Float 100s are rewritten only in ChargingStation, and inside ChargeItems only
                // when a multiply follows, so other 100f values there stay.
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float chargeCap &&
                    chargeCap == 100f && __originalMethod.DeclaringType == typeof(ChargingStation) &&
                    (__originalMethod.Name != nameof(ChargingStation.ChargeItems) || i + 1 < expanded.Count &&
                     expanded[i + 1].opcode == OpCodes.Mul))
                {
                    instruction.operand = (float)TruckChargeCapacity;
                    replaced++;
                    continue;
                }

                // The maxCrystals bound of the native clamp becomes twice the native slot count.
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field &&
                    field.Name == "maxCrystals" && i > 0 && i + 1 < expanded.Count &&
                    expanded[i - 1].opcode == OpCodes.Ldarg_0 &&
                    expanded[i + 1].Calls(AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(int), typeof(int), typeof(int) })))
                {
                    // The ldarg_0 becomes a nop rather than being removed, so indexes and any
                    // labels on it stay valid; the constant needs no instance on the stack.
                    expanded[i - 1].opcode = OpCodes.Nop;
                    instruction.opcode = OpCodes.Ldc_I4;
                    instruction.operand = NativeCrystalSlots * 2;
                    replaced++;
                }
            }
            // Expected replacements: three in Start, one each in the segment RPC and
            // CrystalsItShouldHave, and two in every other patched method.
            int expected = __originalMethod.Name == "Start" ? 3 :
                __originalMethod.Name == "ChargingStationSegmentChangedRPC" ||
                __originalMethod.Name == nameof(ChargingStation.CrystalsItShouldHave) ? 1 : 2;
            if (replaced != expected)
                throw new InvalidOperationException($"Expected {expected} charge constants in {__originalMethod.Name}, found {replaced}.");

            // Each purchased crystal adds EnergyPerPurchase instead of the native gain.
            if (__originalMethod.DeclaringType == typeof(ExtractionPoint))
            {
                // Finds the first ldc.i4.s 17 that is followed by an add; only that operand is
                // changed, and the opcode stays the same because 12 still fits in a signed byte.
                int additionIndex = expanded.FindIndex(code => code.opcode == OpCodes.Ldc_I4_S &&
                                                               Equals(code.operand, (sbyte)17));
                if (additionIndex < 1 || additionIndex + 1 >= expanded.Count ||
                    expanded[additionIndex + 1].opcode != OpCodes.Add)
                    throw new InvalidOperationException($"Could not find the native crystal gain in {__originalMethod.Name}.");
                expanded[additionIndex].operand = (sbyte)EnergyPerPurchase;
            }

            if (__originalMethod.Name == nameof(ChargingStation.Start))
            {
                // The battery cost division by 200f is only checked, not changed, as a sign that
                // Start still has the expected layout before larger edits.
                FieldInfo batteryCost = AccessTools.Field(typeof(ChargingStation), "batteryChargeCost");
                int costIndex = expanded.FindIndex(code => code.StoresField(batteryCost));
                if (costIndex < 3 || expanded[costIndex - 1].opcode != OpCodes.Div ||
                    expanded[costIndex - 2].opcode != OpCodes.Ldc_R4 ||
                    !Equals(expanded[costIndex - 2].operand, 200f))
                    throw new InvalidOperationException("Could not find the station's normalized battery cost.");

                FieldInfo chargeTotal = AccessTools.Field(typeof(ChargingStation), "chargeTotal");
                FieldInfo energyPerCrystal = AccessTools.Field(typeof(ChargingStation), "energyPerCrystal");
                FieldInfo chargeInt = AccessTools.Field(typeof(ChargingStation), "chargeInt");
                FieldInfo maxCrystals = AccessTools.Field(typeof(ChargingStation), "maxCrystals");
                MethodInfo roundToInt = AccessTools.Method(typeof(Mathf), nameof(Mathf.RoundToInt), new[] { typeof(float) });

                // Checks fixed offsets from the chargeInt load (two energyPerCrystal loads,
                // maxCrystals, RoundToInt, then the store to local 1) before collapsing the
                // sequence.
                int crystalsIndex = expanded.FindIndex(code => code.LoadsField(chargeInt));
                if (crystalsIndex < 1 || crystalsIndex + 13 >= expanded.Count ||
                    expanded[crystalsIndex - 1].opcode != OpCodes.Ldarg_0 ||
                    !expanded[crystalsIndex + 2].LoadsField(energyPerCrystal) ||
                    !expanded[crystalsIndex + 5].LoadsField(maxCrystals) ||
                    !expanded[crystalsIndex + 9].LoadsField(energyPerCrystal) ||
                    !expanded[crystalsIndex + 12].Calls(roundToInt) ||
                    expanded[crystalsIndex + 13].opcode != OpCodes.Stloc_1)
                    throw new InvalidOperationException("Could not find the station's purchase-based load cap.");

                // The fourteen instructions from the ldarg_0 before the chargeInt load up to the
                // store to local 1 collapse into one constant. Every start therefore loads
                // TruckChargeCapacity (200) instead of the purchase-based amount, and the removed
                // ldarg_0's labels move onto the constant so branches still land here.
                CodeInstruction capacity = new CodeInstruction(OpCodes.Ldc_I4,
                    TruckChargeCapacity);
                capacity.MoveLabelsFrom(expanded[crystalsIndex - 1]);
                expanded.RemoveRange(crystalsIndex - 1, 14);
                expanded.Insert(crystalsIndex - 1, capacity);

                // Finds the first store to chargeTotal, then the second load after it, which
                // begins the crystal trimming step.
                int trimIndex = expanded.FindIndex(code => code.StoresField(chargeTotal));
                trimIndex = expanded.FindIndex(trimIndex + 1, code => code.LoadsField(chargeTotal));
                trimIndex = expanded.FindIndex(trimIndex + 1, code => code.LoadsField(chargeTotal));
                if (trimIndex < 1 || trimIndex + 3 >= expanded.Count ||
                    expanded[trimIndex - 1].opcode != OpCodes.Ldarg_0 ||
                    !expanded[trimIndex + 3].LoadsField(energyPerCrystal))
                    throw new InvalidOperationException("Could not find the station's initial crystal trimming.");
                // Inserts a call to AddReserveCrystalSlots(crystals, chargeTotal,
                // energyPerCrystal) before that trimming; the labels move onto the new first
                // instruction so branches into the step also run it.
                CodeInstruction station = new CodeInstruction(OpCodes.Ldarg_0);
                station.MoveLabelsFrom(expanded[trimIndex - 1]);
                expanded.InsertRange(trimIndex - 1, new[]
                {
                    station,
                    new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(ChargingStation), "crystals")),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, chargeTotal),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, energyPerCrystal),
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ProfileFixes), nameof(AddReserveCrystalSlots)))
                });
            }

            return expanded;
        }
        // REPO_All_Shop_Items_in_Level: avoid the same cubby twice within one run state.
        private static void InstallUpgradeVolumeTracking(Harmony harmony)
        {
            // Skipped when REPO_All_Shop_Items_in_Level is not loaded; the true argument makes
            // GetType throw when the tracker type is missing.
            if (!Chainloader.PluginInfos.TryGetValue("REPO_All_Shop_Items_in_Level", out PluginInfo info))
                return;
            Type pluginType = info.Instance.GetType();
            usedVolumeMarker = pluginType.Assembly.GetType(
                "REPO_All_Shop_Items_in_Level.UsedVolumeTracker",
                true);

            // The prefix and postfix together tell whether SpawnCosmeticWorldObject actually
            // spawned something.
            MethodInfo patchedSpawn = AccessTools.Method(typeof(ValuableDirector), "SpawnCosmeticWorldObject");
            harmony.Patch(patchedSpawn,
                prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(BeforeCosmeticSpawn)),
                postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(MarkCosmeticVolume)));

            // Also marks volumes that the plugin's own RandomItemSpawn filled.
            MethodInfo originalSpawn = AccessTools.Method(pluginType, "RandomItemSpawn", new[] { typeof(ValuableVolume) });
            harmony.Patch(originalSpawn,
                postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(MarkRandomUpgradeVolume)));
        }

        /// <summary>
        /// Saves the target amount before the spawn for comparison in the postfix.
        /// </summary>
        private static void BeforeCosmeticSpawn(int ___cosmeticWorldObjectTargetAmount, out int __state)
        {
            __state = ___cosmeticWorldObjectTargetAmount;
        }

        /// <summary>
        /// An increased target amount means a spawn took place; the used volume is the last one
        /// taken from its volume-type list, at counter minus one, and it gets the plugin's used
        /// marker.
        /// </summary>
        private static void MarkCosmeticVolume(
            SemiFunc.Rarity __0,
            int[] __1,
            List<ValuableVolume>[] __2,
            List<ValuableDirector.CosmeticWorldObjectSetup> ___cosmeticWorldObjectSetups,
            int ___cosmeticWorldObjectTargetAmount,
            int __state)
        {
            if (___cosmeticWorldObjectTargetAmount <= __state) return; // skipped by native per-volume cap
            // The rarity argument indexes the setups list, and the setup's volume type picks both
            // the counter array entry and the volume list.
            int volume = (int)___cosmeticWorldObjectSetups[(int)__0].volume;
            MarkUsedVolume(__2[volume][__1[volume] - 1]);
        }

        private static void MarkRandomUpgradeVolume(ValuableVolume __0, bool __result)
        {
            // Marks the volume only when the spawn reported success.
            if (__result) MarkUsedVolume(__0);
        }

        private static void MarkUsedVolume(ValuableVolume volume)
        {
            // Adds the marker at most once per volume.
            if (volume.GetComponent(usedVolumeMarker) == null)
                volume.gameObject.AddComponent(usedVolumeMarker);
        }

        // Clients accept the host's ExtractRPC instead of re-checking their own cosmetic-box position.
        private static IEnumerable<CodeInstruction> UseHostCosmeticPosition(
            IEnumerable<CodeInstruction> instructions)
        {
            // Needs this layout: MasterOnlyRPC, brtrue to the host path, ret, then at that label
            // ldarg_0, ldfld inExtraction, brtrue, ret. Any other layout throws, and the cosmetic
            // patch fails.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo inExtraction = AccessTools.Field(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.inExtraction));
            MethodInfo masterOnly = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.MasterOnlyRPC));

            int localGuard = code.FindIndex(instruction => instruction.LoadsField(inExtraction));
            if (localGuard < 5 || localGuard + 2 >= code.Count ||
                code[localGuard - 1].opcode != OpCodes.Ldarg_0 ||
                !IsBranchIfTrue(code[localGuard + 1]) || code[localGuard + 2].opcode != OpCodes.Ret ||
                !code[localGuard - 4].Calls(masterOnly) || !IsBranchIfTrue(code[localGuard - 3]) ||
                code[localGuard - 2].opcode != OpCodes.Ret ||
                !(code[localGuard - 3].operand is Label hostPath) ||
                !code[localGuard - 1].labels.Contains(hostPath))
                throw new InvalidOperationException(
                    "Could not find the local cosmetic-box position check after host validation.");

            CodeInstruction senderCheck = new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsNotMasterClient)));
            // The host-path label moves onto the new call, so the sender check runs first once
            // MasterOnlyRPC passes.
            senderCheck.MoveLabelsFrom(code[localGuard - 1]);
            // Inserts IsNotMasterClient with a brtrue to the local check's own target, so
            // non-master clients jump past the inExtraction test, while the master still runs it.
            code.InsertRange(localGuard - 1, new[]
            {
                senderCheck,
                new CodeInstruction(OpCodes.Brtrue, code[localGuard + 1].operand)
            });
            return code;
        }

        private static bool IsBranchIfTrue(CodeInstruction code)
        {
            // Both the long and short branch forms are accepted.
            return code.opcode == OpCodes.Brtrue || code.opcode == OpCodes.Brtrue_S;
        }

        /// <summary>
        /// After LevelScaling's AwakeP stores grabForceNeeded into local 0, inserts a check that
        /// returns early when that value is null.
        /// </summary>
        private static IEnumerable<CodeInstruction> GuardMissingGrabForce(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            int fieldIndex = code.FindIndex(instruction =>
                instruction.opcode == OpCodes.Ldfld &&
                instruction.operand is FieldInfo field &&
                field.DeclaringType == typeof(EnemyRigidbody) &&
                field.Name == nameof(EnemyRigidbody.grabForceNeeded));

            if (fieldIndex < 0 ||
                fieldIndex + 2 >= code.Count ||
                code[fieldIndex + 1].opcode != OpCodes.Stloc_0)
            {
                throw new InvalidOperationException(
                    "LevelScaling changed its GrabForce patch. Review the guard against the installed version.");
            }

            Label continueLabel = generator.DefineLabel();
            // The continue label goes on the instruction that followed the store, so an existing
            // GrabForce runs the rest of the method unchanged.
            code[fieldIndex + 2].labels.Add(continueLabel);

            code.InsertRange(fieldIndex + 2, new[]
            {
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldind_Ref),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ProfileFixes), nameof(HasGrabForce))),
                new CodeInstruction(OpCodes.Brtrue_S, continueLabel),
                new CodeInstruction(OpCodes.Ret)
            });

            return code;
        }

        /// <summary>
        /// Unity's overloaded != treats a destroyed object as null too, so it also ends the scaling
        /// with a warning.
        /// </summary>
        private static bool HasGrabForce(UnityEngine.Object grabForce, EnemyRigidbody enemy)
        {
            if (grabForce != null)
                return true;

            log.LogWarning($"LevelScaling: skipped grab-force scaling for {enemy.name} because this enemy has no GrabForce component.");
            return false;
        }

        // Removing a Steam connection shifts the list, so the lookup tables must follow its indexes.
        private static void InstallSteamConnectionIndexFix(Harmony harmony)
        {
            // Installs only for version 0.1.3 exactly.
            if (!Chainloader.PluginInfos.TryGetValue(SteamNetworkingPlugin, out PluginInfo info) ||
                !info.Instance || info.Metadata.Version.ToString() != "0.1.3") return;
            Assembly assembly = info.Instance.GetType().Assembly;
            Type manager = assembly.GetType("RepoSteamNetworking.Networking.RepoNetworkSocketManager");
            Type connectionType = assembly.GetType("RepoSteamNetworking.Networking.SteamUserConnection");
            if (manager != null && connectionType != null)
            {
                steamConnections = AccessTools.Field(manager, "_steamUserConnections");
                bySocketId = AccessTools.Field(manager, "_connectionIdSteamUserConnectionLut");
                bySteamId = AccessTools.Field(manager, "_steamIdSteamUserConnectionLut");
                MethodInfo removal = AccessTools.Method(manager, "RemoveSteamUserConnection", new[] { connectionType });
                // Checks the list and both lookup tables have the expected types before patching,
                // since the postfix casts to exactly these dictionary types.
                if (removal != null && typeof(IList).IsAssignableFrom(steamConnections?.FieldType) &&
                    bySocketId?.FieldType == typeof(Dictionary<uint, int>) &&
                    bySteamId?.FieldType == typeof(Dictionary<ulong, int>))
                {
                    harmony.Patch(removal,
                        prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(BeforeSteamConnectionRemoval)),
                        postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(AfterSteamConnectionRemoval)));
                    log.LogInfo("Steam connection indexes will be updated on disconnect.");
                    return;
                }
            }
            log.LogWarning("The Steam connection registry layout changed. Its index repair was not installed.");
        }

        /// <summary>
        /// Records the connection's list index before removal; -1 means it was not in the list.
        /// </summary>
        private static void BeforeSteamConnectionRemoval(object __instance, object __0, out int __state)
        {
            IList values = (IList)steamConnections.GetValue(__instance);
            __state = values.IndexOf(__0);
        }

        private static void AfterSteamConnectionRemoval(object __instance, int __state)
        {
            // When nothing was removed from the list, the lookups are left alone.
            if (__state < 0) return;
            ShiftConnectionIndexes((Dictionary<uint, int>)bySocketId.GetValue(__instance), __state);
            ShiftConnectionIndexes((Dictionary<ulong, int>)bySteamId.GetValue(__instance), __state);
        }

        /// <summary>
        /// Deletes entries that pointed at the removed index and shifts later ones down; for
        /// example removing index 2 deletes 2, turns 3 into 2 and leaves 1.
        /// </summary>
        private static void ShiftConnectionIndexes<TKey>(Dictionary<TKey, int> lookup, int removedIndex)
        {
            // Iterates over a copy of the keys, because changing a dictionary while enumerating it
            // throws.
            foreach (TKey key in new List<TKey>(lookup.Keys))
            {
                int index = lookup[key];
                if (index == removedIndex) lookup.Remove(key);
                else if (index > removedIndex) lookup[key] = index - 1;
            }
        }

        private static void InstallSpanishLabels(Harmony harmony)
        {
            MethodInfo source = AccessTools.Method(typeof(StatsUI), "GetUpgradeDisplayName");
            // GetUpgradeDisplayName is called through a delegate, so the panel redraw can ask for
            // labels directly.
            upgradeDisplayName = AccessTools.MethodDelegate<Func<string, string>>(source);
            statsDictionaries = AccessTools.FieldRefAccess<StatsManager, SortedDictionary<string, Dictionary<string, int>>>("dictionaryOfDictionaries");
            playerSteamId = AccessTools.FieldRefAccess<PlayerController, string>("playerSteamID");
            harmony.Patch(source, postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(TranslateUpgradeName)));
            harmony.Patch(AccessTools.Method(typeof(ItemAttributes), "RefreshLocalizations"),
                postfix: new HarmonyMethod(typeof(ProfileFixes), nameof(TranslateShopName)));
            harmony.Patch(AccessTools.Method(typeof(EnemyRigidbody), "Update"),
                transpiler: new HarmonyMethod(typeof(ProfileFixes), nameof(TranslateEnemyPrompt)));
            // The prefix takes over StatsUI.Fetch whenever it has what it needs (see
            // UpdateUpgradePanel).
            harmony.Patch(AccessTools.Method(typeof(StatsUI), nameof(StatsUI.Fetch)),
                prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(UpdateUpgradePanel)));
            InstallLateJoinSpanish();
        }

        private static void InstallLateJoinSpanish()
        {
            // Runs only when LateJoinPlus is loaded and its Spanish resource file exists in the
            // BepInEx config folder.
            if (!Chainloader.PluginInfos.TryGetValue("ricketywrecked.repo.latejoinplus", out PluginInfo info) ||
                info.Instance == null || !File.Exists(Path.Combine(Paths.ConfigPath, "LateJoinPlus-lang", "es-419.txt")))
                return;

            Type type = info.Instance.GetType().Assembly.GetType("LateJoinPlus.Core.L");
            FieldInfo field = type == null ? null : AccessTools.Field(type, "Languages");
            // Stops unless the static Languages field holds a (code, name) tuple array.
            if (field?.GetValue(null) is not (string, string)[] existing) return;

            List<(string, string)> languages = new List<(string, string)>(existing);
            // Adds the two Spanish codes only when missing, so repeated runs keep the array free
            // of duplicates.
            foreach (string code in new[] { "es-419", "es-ES" })
            {
                if (!languages.Exists(language => language.Item1 == code))
                    languages.Add((code, code == "es-419" ? "Español (Latinoamérica)" : "Español (España)"));
            }
            field.SetValue(null, languages.ToArray());
            log.LogInfo("LateJoinPlus Spanish language resources registered.");
        }

        /// <summary>
        /// After every load of EnemyParent.enemyName, inserts a call to TranslateEnemyName, which
        /// takes the name on the stack and leaves its replacement there.
        /// </summary>
        private static IEnumerable<CodeInstruction> TranslateEnemyPrompt(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo nameField = AccessTools.Field(typeof(EnemyParent), "enemyName");
            MethodInfo translate = AccessTools.Method(typeof(ProfileFixes), nameof(TranslateEnemyName));
            bool found = false;
            foreach (CodeInstruction code in instructions)
            {
                yield return code;
                if (code.LoadsField(nameField))
                {
                    found = true;
                    yield return new CodeInstruction(OpCodes.Call, translate);
                }
            }
            if (!found) log.LogWarning("The enemy grab prompt has changed. Spanish enemy names were not installed.");
        }

        private static string TranslateEnemyName(string name)
        {
            // Swaps a known name only under a Spanish locale; unknown names and null pass through.
            return name != null && SpanishEnemies.TryGetValue(name, out string spanish) &&
                IsSpanish(LocaleCode()) ? spanish : name;
        }

        private static string LocaleCode()
        {
            // Any missing link in the chain gives an empty code, which IsSpanish rejects.
            return LocalizationManager.instance?.ActiveLocale?.LocaleReference?.Identifier.Code ?? "";
        }

        private static bool IsSpanish(string locale)
        {
            // Accepts "es" and any "es-" code, such as "es-419" or "es-ES", but not a code like
            // "est".
            return locale.Equals("es", StringComparison.OrdinalIgnoreCase) ||
                locale.StartsWith("es-", StringComparison.OrdinalIgnoreCase);
        }

        private static void TranslateUpgradeName(string __0, ref string __result)
        {
            // Replaces the game's label only for keys in SpanishUpgrades under a Spanish locale.
            if (SpanishUpgrades.TryGetValue(__0, out string spanish) && IsSpanish(LocaleCode()))
                __result = spanish;
        }

        // Only items without a localized name get the Spanish shop name.
        private static void TranslateShopName(ItemAttributes __instance, ref string ___cachedItemName)
        {
            if (__instance.item != null && __instance.item.itemNameLocalized == null &&
                SpanishShopNames.TryGetValue(___cachedItemName ?? "", out string spanish) &&
                IsSpanish(LocaleCode()))
                ___cachedItemName = spanish;
        }

        /// <summary>
        /// Rebuilds the upgrade panel from the stats store only when something changed, and returns
        /// false to skip the game's Fetch. When the panel, texts, player or stats are missing, it
        /// returns true and the game's Fetch runs.
        /// </summary>
        private static bool UpdateUpgradePanel(StatsUI __instance,
            TextMeshProUGUI ___Text, TextMeshProUGUI ___textNumbers,
            TextMeshProUGUI ___upgradesHeader, ref Dictionary<string, int> ___playerUpgrades)
        {
            if (!___Text || !___textNumbers || !___upgradesHeader ||
                !PlayerController.instance || !StatsManager.instance) return true;
            string player = playerSteamId(PlayerController.instance);
            var dictionaries = statsDictionaries(StatsManager.instance);
            if (player == null || dictionaries == null) return true;
            string locale = LocaleCode();
            bool panelChanged = displayedPanel != __instance;
            // A different StatsUI instance gets its base font sizes and header text captured
            // again, which scaling and translation start from.
            if (panelChanged)
            {
                originalUpgradeSize = ___Text.fontSize;
                originalNumberSize = ___textNumbers.fontSize;
                originalUpgradeHeader = ___upgradesHeader.text;
            }
            Rect textArea = ___Text.rectTransform.rect;
            float width = textArea.width - ___Text.margin.x - ___Text.margin.z;
            bool refreshRequired = panelChanged || player != displayedPlayer || locale != displayedLocale ||
                width != displayedWidth;

            activeUpgrades.Clear();
            foreach (var category in dictionaries)
            {
                // Keeps only stats whose key starts with "playerUpgrade" and whose level for the
                // local player is above 0.
                if (!category.Key.StartsWith("playerUpgrade", StringComparison.Ordinal) ||
                    !category.Value.TryGetValue(player, out int level) || level <= 0) continue;
                activeUpgrades.Add(new KeyValuePair<string, int>(category.Key, level));
                if (!displayedUpgrades.TryGetValue(category.Key, out int previous) || level != previous)
                    refreshRequired = true;
            }
            // Equal counts with no level changes mean no upgrade disappeared either, so the redraw
            // is skipped.
            if (!refreshRequired && activeUpgrades.Count == displayedUpgrades.Count) return false;
            // On a locale change the game's cached upgrade names are reset before labels are read
            // again.
            if (locale != displayedLocale) __instance.ResetPlayerUpgradeNames();
            displayedPanel = __instance;
            displayedPlayer = player;
            displayedLocale = locale;
            displayedWidth = width;
            displayedUpgrades.Clear();

            displayRows.Clear();
            foreach (var upgrade in activeUpgrades)
            {
                displayedUpgrades.Add(upgrade.Key, upgrade.Value);
                string label = upgradeDisplayName(upgrade.Key);
                displayRows.Add(new KeyValuePair<string, int>(label, upgrade.Value));
            }
            // StatsUI now refers to the reused displayedUpgrades dictionary, which the next
            // refresh clears and refills.
            ___playerUpgrades = displayedUpgrades;
            // Rows are sorted by their displayed name.
            displayRows.Sort((left, right) => string.Compare(left.Key, right.Key, StringComparison.Ordinal));

            nameText.Clear();
            numberText.Clear();
            foreach (var row in displayRows)
            {
                nameText.AppendLine(row.Key);
                numberText.Append("<b>").Append(row.Value).AppendLine("</b>");
            }

            // Measure the fit once instead of running TMP's full mesh layout on every poll.
            ___Text.textWrappingMode = TextWrappingModes.NoWrap;
            ___textNumbers.textWrappingMode = TextWrappingModes.NoWrap;
            ___Text.fontSize = originalUpgradeSize;
            // Shrink 7% per two rows beyond nine, and further when the widest row does not fit.
            string name = nameText.ToString();
            // The unwrapped width of the full name column at base size, measured once per refresh.
            float measuredWidth = ___Text.GetPreferredValues(name, 0, 0).x;
            // Integer division steps the scale: 10 rows keeps 1.0, 11 or 12 give 0.93, 14 give
            // 0.86. Up to 9 rows the count goes negative or to zero and is held at 0.
            float compactScale = 1f - Mathf.Max(0, (displayRows.Count - 9) / 2) * 0.07f;
            // A too-wide column scales further to width over measured, for example 400/600 ≈ 0.67;
            // the final scale stays between 0.45 and 1.
            float scale = Mathf.Clamp(width > 0 && measuredWidth > width ?
                Mathf.Min(compactScale, width / measuredWidth) : compactScale, 0.45f, 1f);
            ___Text.fontSize = originalUpgradeSize * scale;
            ___textNumbers.fontSize = originalNumberSize * scale;
            ___Text.text = name;
            ___textNumbers.text = numberText.ToString();

            // The English header is translated for Spanish locales.
            if (string.Equals(originalUpgradeHeader, "UPGRADES", StringComparison.OrdinalIgnoreCase))
                ___upgradesHeader.text = IsSpanish(locale) ? "MEJORAS" : originalUpgradeHeader;
            // Header and scanline appear only when at least one upgrade is shown.
            ___upgradesHeader.enabled = displayRows.Count > 0;
            __instance.scanlineObject.SetActive(displayRows.Count > 0);
            return false;
        }

        /// <summary>
        /// Runs first among EnemyRigidbody.Awake prefixes, so the grab force is set before
        /// LevelScaling reads it.
        /// </summary>
        private static void InstallZeldaMoonGrabForce(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(EnemyRigidbody), "Awake"),
                prefix: new HarmonyMethod(typeof(ProfileFixes), nameof(RestoreZeldaMoonGrabForce))
                {
                    // Run before LevelScaling's guarded grab-force enhancement.
                    priority = Priority.First
                });
        }

        /// <summary>
        /// Gives the Moon enemy a copy of the Head enemy's grab force when it has none, checked by
        /// both enemyName and prefab name.
        /// </summary>
        private static void RestoreZeldaMoonGrabForce(EnemyRigidbody __instance)
        {
            if (__instance.grabForceNeeded) return;

            EnemyParent parent = __instance.GetComponentInParent<EnemyParent>(true);
            if (!parent || parent.enemyName != "The Moon" ||
                (parent.gameObject.name != "Enemy - Moon" &&
                 parent.gameObject.name != "Enemy - Moon(Clone)"))
                return;

            if (!nativeHeadGrabForce)
            {
                // The Head enemy prefab is loaded from Resources and copied once; every Moon
                // instance then shares the cached copy.
                GameObject headEnemy = Resources.Load<GameObject>("Enemies/Enemy - Head");
                EnemyRigidbody native = headEnemy
                    ? headEnemy.GetComponentInChildren<EnemyRigidbody>(true) : null;
                if (native && native.grabForceNeeded)
                    nativeHeadGrabForce = Instantiate(native.grabForceNeeded);
            }
            if (!nativeHeadGrabForce)
            {
                log.LogWarning("Zelda Moon is missing its grab force and the native Head Man asset could not be found.");
                return;
            }

            __instance.grabForceNeeded = nativeHeadGrabForce;
            log.LogInfo("Zelda Moon now uses Head Man's grab force.");
        }

        private const string SteamNetworkingPlugin = "com.rune580.reposteamnetworking";
        /// <summary>
        /// Reflected fields of the Steam socket manager, set by InstallSteamConnectionIndexFix and
        /// read by its prefix and postfix.
        /// </summary>
        private static FieldInfo steamConnections, bySocketId, bySteamId;
        static AccessTools.FieldRef<StatsManager, SortedDictionary<string, Dictionary<string, int>>>
            statsDictionaries;
        static AccessTools.FieldRef<PlayerController, string> playerSteamId;
        static Func<string, string> upgradeDisplayName;
        /// <summary>
        /// Panel identity, player, locale and width from the last redraw; a change in any forces a
        /// new redraw.
        /// </summary>
        static StatsUI displayedPanel;
        static string displayedPlayer, displayedLocale;
        /// <summary>
        /// Base font sizes captured per panel, which every scale factor is applied to.
        /// </summary>
        static float originalUpgradeSize, originalNumberSize, displayedWidth;
        static string originalUpgradeHeader;
        static GrabForce nativeHeadGrabForce;

        /// <summary>
        /// Sends to every other client, so the host does not receive its own bounty event.
        /// </summary>
        static readonly RaiseEventOptions BountyRecipients =
            new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        /// <summary>
        /// Prefab names paid this round; cleared in RecordPaidExtraction when the round changes.
        /// </summary>
        static readonly HashSet<string> rewardedPrefabs =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Notices in arrival order, oldest first, which ExpireNotices relies on when it waits for
        /// the first entry.
        /// </summary>
        readonly List<Notice> notices = new List<Notice>(NoticeLimit);
        readonly struct Notice
        {
            public readonly string Text;
            public readonly float Until;
            /// <summary>
            /// Each notice expires 7 s after it is created, on the realtime clock.
            /// </summary>
            public Notice(string text) { Text = text; Until = Time.realtimeSinceStartup + 7f; }
        }
    }
}
