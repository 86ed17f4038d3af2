// Stand-in for the game's own assembly (RoR2 and its sub-namespaces, EntityStates): catalogs and
// Language tables that the host fills, bodies with health, teams, hurtboxes and skills, an
// inventory that raises onInventoryChanged, chests and shops, the session and lobby state, and a
// camera rig that runs its camera mode's look input each frame and places the scene camera.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.CameraModes;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }
    public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, WorldUnique, AIBlacklist, InteractableRelated }
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum LobbyType { Error, Private, FriendsOnly, Public, Invite }

    public sealed class ExpansionDef : ScriptableObject { public string nameToken; }
    public sealed class ItemTierDef : ScriptableObject { }

    public sealed class ItemDef : ScriptableObject
    {
        public string nameToken;
        public ItemTier tier;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public bool hidden;
        public ExpansionDef requiredExpansion;
        public ItemIndex itemIndex = ItemIndex.None;
        public Sprite pickupIconSprite;
        public AssetReference pickupIconReference;
        public Sprite GetIcon() => pickupIconSprite;
        public AssetReference GetIconReference() => pickupIconReference;
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public static class ItemCatalog
    {
        static ItemDef[] defs = Array.Empty<ItemDef>();
        public static string[] itemNames { get; private set; } = Array.Empty<string>();
        public static int itemCount => defs.Length;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        /// <summary>Numbers the items in order; each one's name is its internal id.</summary>
        public static void SetItemDefs(ItemDef[] items)
        {
            defs = items;
            for (int index = 0; index < items.Length; index++) items[index].itemIndex = (ItemIndex)index;
            itemNames = items.Select(item => item.name).ToArray();
        }

        public static ItemIndex FindItemIndex(string name) => Array.IndexOf(itemNames, name) is int index && index >= 0 ? (ItemIndex)index : ItemIndex.None;
    }

    public static class ItemTierCatalog
    {
        /// <summary>
        /// Always null in this stub, while the game returns the ItemTierDef registered for the
        /// tier.
        /// </summary>
        public static ItemTierDef GetItemTierDef(ItemTier tier) => null;
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public bool hidden;
        public string cachedName;
        public string displayNameToken;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] defs = Array.Empty<SurvivorDef>();
        public static int survivorCount => defs.Length;
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static void SetSurvivorDefs(SurvivorDef[] survivors) => defs = survivors;

        /// <summary>The survivor whose body prefab has the body object's name, ignoring a "(Clone)" suffix.</summary>
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) =>
            body ? defs.FirstOrDefault(survivor => survivor.bodyPrefab && survivor.bodyPrefab.name == body.name.Replace("(Clone)", "")) : null;
    }

    /// <summary>String tables by language name; an unknown token gives the token back.</summary>
    public sealed class Language
    {
        static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public string name { get; }
        public static string currentLanguageName { get; set; } = "en";

        public Language(string name) { this.name = name; languages[name] = this; }
        public static Language FindLanguageByName(string name) => name != null && languages.TryGetValue(name, out var found) ? found : null;
        /// <summary>
        /// Empty here, while the game's Language reads its string files at this call, so a table
        /// here holds only what SetStringByToken put in.
        /// </summary>
        public void LoadStrings() { }
        public void SetStringByToken(string token, string value) => strings[token] = value;
        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language) =>
            token != null && FindLanguageByName(language) is Language found && found.strings.TryGetValue(token, out var value) ? value : token;
    }

    public struct PickupIndex
    {
        public int value;
        public PickupIndex(int value) => this.value = value;
        public static PickupIndex none => new PickupIndex(-1);
    }

    public sealed class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    /// <summary>One pickup for each item, then one for each equipment index asked for.</summary>
    public static class PickupCatalog
    {
        static readonly List<PickupDef> defs = new List<PickupDef>();
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < defs.Count ? defs[index.value] : null;
        /// <summary>
        /// A missing pickup is appended on demand in this stub. ItemIndex.None or
        /// EquipmentIndex.None never matches, so each such call adds a fresh entry. The game's
        /// catalog is fixed once built and gives PickupIndex.none for None.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex item) => Find(def => def.itemIndex == item && item != ItemIndex.None, () => new PickupDef { itemIndex = item });
        public static PickupIndex FindPickupIndex(EquipmentIndex equipment) => Find(def => def.equipmentIndex == equipment && equipment != EquipmentIndex.None, () => new PickupDef { equipmentIndex = equipment });

        static PickupIndex Find(Func<PickupDef, bool> match, Func<PickupDef> create)
        {
            var found = defs.FirstOrDefault(match);
            if (found != null) return found.pickupIndex;
            var made = create(); made.pickupIndex = new PickupIndex(defs.Count); defs.Add(made);
            return made.pickupIndex;
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) => this.pickupIndex = pickupIndex;
    }

    public sealed class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;
        public string displayNameToken;
        public int cost;
    }

    public sealed class ChestBehavior : MonoBehaviour
    {
        public UniquePickup currentPickup = new UniquePickup(PickupIndex.none);
        public bool isCommandChest, isChestOpened;
    }

    public sealed class ShopTerminalBehavior : MonoBehaviour
    {
        public UniquePickup pickup = new UniquePickup(PickupIndex.none);
        public bool pickupIndexIsHidden;
        public bool NetworkhasBeenPurchased;
        public UniquePickup CurrentPickup() => pickup;
    }

    public sealed class MultiShopController : MonoBehaviour
    {
        public GameObject[] terminalGameObjects = Array.Empty<GameObject>();
    }

    public sealed class Run : MonoBehaviour
    {
        public static Run instance { get; set; }
        public bool isGameOverServer;
        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>();
        public bool IsItemExpansionLocked(ItemIndex item) =>
            ItemCatalog.GetItemDef(item) is ItemDef def && def.requiredExpansion && !enabledExpansions.Contains(def.requiredExpansion);
    }

    public sealed class Stage : MonoBehaviour
    {
        public static Stage instance { get; set; }
    }

    public static class RoR2Application
    {
        public static bool loadFinished { get; set; }
        public static bool isInSinglePlayer { get; set; }
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }

    public sealed class LobbyManager
    {
        public bool isInLobby, ownsLobby;
        public LobbyType currentLobbyType;
    }

    public static class PlatformSystems
    {
        public static LobbyManager lobbyManager { get; set; }
    }

    public sealed class LocalUser
    {
        public CharacterBody cachedBody;
        public CharacterMaster cachedMaster;
        public CameraRigController cameraRigController;
        public MPEventSystem eventSystem;
        public bool isUIFocused;
        public Rewired.Player inputPlayer;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList { get; } = users.AsReadOnly();
        public static void AddUser(LocalUser user) => users.Add(user);
        public static void ClearUsers() => users.Clear();
    }

    public sealed class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public event Action onInventoryChanged;
        public int GetItemCountTotal(ItemIndex item) => counts.TryGetValue(item, out var count) ? count : 0;
        public void GiveItem(ItemIndex item, int count = 1) { counts[item] = GetItemCountTotal(item) + count; onInventoryChanged?.Invoke(); }
        public void RemoveItem(ItemIndex item, int count = 1) { counts[item] = Math.Max(0, GetItemCountTotal(item) - count); onInventoryChanged?.Invoke(); }
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory => GetComponent<Inventory>();
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100, fullHealth = 100;
        public bool alive => health > 0;
        /// <summary>
        /// Only health counts here; the game adds shield and barrier to it.
        /// </summary>
        public float combinedHealth => health;
        public CharacterBody body => GetComponent<CharacterBody>();
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public sealed class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
    }

    public sealed class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
    }

    /// <summary>A hit zone of a body; a sniper target is a weak point.</summary>
    public sealed class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isSniperTarget;
        public Collider collider => GetComponent<Collider>();
    }

    public class VehicleSeat : MonoBehaviour { }

    public interface ICameraStateProvider { }

    public sealed class SojournVehicleBase : MonoBehaviour, ICameraStateProvider { }

    public struct ButtonState
    {
        public bool down;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public ButtonState interact;
        public Vector3 aimOrigin => transform.position;
    }

    public struct BlendableVector3 { public Vector3 value; }
    public struct CharacterCameraParamsData { public BlendableVector3 idealLocalCameraPos; }

    public sealed class CameraTargetParams : MonoBehaviour
    {
        public Vector2 recoil;
        public CharacterCameraParamsData currentCameraParamsData = new CharacterCameraParamsData { idealLocalCameraPos = new BlendableVector3 { value = new Vector3(0, 0, -6) } };
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        /// <summary>
        /// Bodies join in Awake and leave only when destroyed, so a disabled body stays listed
        /// here; the game adds a body on enable and removes it on disable.
        /// </summary>
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList { get { instances.RemoveAll(body => !body); return instances; } }
        public bool isPlayerControlled, isElite, isBoss, isSprinting;
        public VehicleSeat currentVehicle;
        public CharacterMaster master;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public HurtBoxGroup hurtBoxGroup => GetComponent<HurtBoxGroup>();
        /// <summary>
        /// Always the transform position in this stub; the game uses the body's core transform when
        /// it has one.
        /// </summary>
        public Vector3 corePosition => transform.position;
        void Awake() => instances.Add(this);
    }

    public struct PitchYawPair
    {
        public float pitch, yaw;
        public PitchYawPair(float pitch, float yaw) { this.pitch = pitch; this.yaw = yaw; }
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public sealed class DamageInfo
    {
        public GameObject attacker;
    }

    /// <summary>
    /// Each Update builds the camera context for its target, lets the camera mode apply the look
    /// input the host set, then places the scene camera at the pivot, turned by pitch and yaw.
    /// </summary>
    public sealed class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        public CharacterBody targetBody;
        public GameObject nextTarget;
        public bool isControlAllowed = true, isHudAllowed = true;
        public CameraModePlayerBasic cameraMode = new CameraModePlayerBasic();
        public object cameraModeInstanceData = new CameraModePlayerBasic.InstanceData();
        public LocalUser localUserViewer;
        public ICameraStateProvider overrideCam;
        public bool hasCursor;
        public Vector2 lookInput;
        CameraState state = new CameraState { rotation = Quaternion.identity };

        public void Update()
        {
            if (!targetBody) return;
            var context = new CameraModeBase.CameraModeContext
            {
                cameraInfo = new CameraModeBase.CameraInfo { cameraRigController = this, overrideCam = overrideCam, previousCameraState = state },
                targetInfo = new CameraModeBase.TargetInfo
                {
                    body = targetBody, inputBank = targetBody.inputBank, targetParams = targetBody.GetComponent<CameraTargetParams>(),
                    isSprinting = targetBody.isSprinting, isViewerControlled = localUserViewer != null
                },
                viewerInfo = new CameraModeBase.ViewerInfo
                {
                    localUser = localUserViewer, inputPlayer = localUserViewer?.inputPlayer, hasCursor = hasCursor,
                    isUIFocused = localUserViewer != null && localUserViewer.isUIFocused
                }
            };
            var look = new CameraModeBase.ApplyLookInputArgs { lookInput = lookInput };
            cameraMode.ApplyLookInput(cameraModeInstanceData, in context, in look);
            var data = (CameraModePlayerBasic.InstanceData)cameraModeInstanceData;
            var rotation = Quaternion.Euler(data.pitchYaw.pitch, data.pitchYaw.yaw, 0);
            var ideal = context.targetInfo.targetParams ? context.targetInfo.targetParams.currentCameraParamsData.idealLocalCameraPos.value : Vector3.zero;
            state = new CameraState { rotation = rotation, position = cameraMode.CalculateTargetPivotPosition(in context) + rotation * (ideal.normalized * data.currentCameraDistance) };
            if (sceneCam) { sceneCam.transform.position = state.position; sceneCam.transform.rotation = state.rotation; }
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public struct CameraInfo
        {
            public CameraRigController cameraRigController;
            public ICameraStateProvider overrideCam;
            public CameraState previousCameraState;
        }

        public struct TargetInfo
        {
            public CharacterBody body;
            public InputBankTest inputBank;
            public CameraTargetParams targetParams;
            public bool isSprinting, isViewerControlled;
        }

        public struct ViewerInfo
        {
            public LocalUser localUser;
            public Rewired.Player inputPlayer;
            public bool hasCursor, isUIFocused;
        }

        public struct CameraModeContext
        {
            public CameraInfo cameraInfo;
            public TargetInfo targetInfo;
            public ViewerInfo viewerInfo;
        }

        public struct ApplyLookInputArgs
        {
            public Vector2 lookInput;
        }

        public void ApplyLookInput(object rawInstanceData, in CameraModeContext context, in ApplyLookInputArgs input) =>
            ApplyLookInputInternal(rawInstanceData, in context, in input);

        protected abstract void ApplyLookInputInternal(object rawInstanceData, in CameraModeContext context, in ApplyLookInputArgs input);
    }

    public sealed class CameraModePlayerBasic : CameraModeBase
    {
        public bool isSpectatorMode;

        public sealed class InstanceData
        {
            public PitchYawPair pitchYaw;
            public float minPitch = -70f, maxPitch = 70f, currentCameraDistance = 6f;
        }

        public Vector3 CalculateTargetPivotPosition(in CameraModeContext context) => context.targetInfo.body.corePosition;

        /// <summary>x adds to yaw and y is subtracted from pitch, which stays within the limits.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ApplyLookInputInternal(object rawInstanceData, in CameraModeContext context, in ApplyLookInputArgs input)
        {
            var data = (InstanceData)rawInstanceData;
            data.pitchYaw.yaw += input.lookInput.x;
            data.pitchYaw.pitch = Mathf.Clamp(data.pitchYaw.pitch - input.lookInput.y, data.minPitch, data.maxPitch);
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
    }
}

namespace RoR2
{
    public sealed class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float speedOverride;
        public bool useSpeedOverride;
    }

    public sealed class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 40f, lifetime = 5f;
        public bool enableVelocityOverLifetime;
    }

    /// <summary>Keeps the projectiles fired.</summary>
    public sealed class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; set; }
        public readonly List<FireProjectileInfo> fired = new List<FireProjectileInfo>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo info) => fired.Add(info);
    }
}

namespace RoR2.Networking
{
    public sealed class NetworkManagerSystem : MonoBehaviour
    {
        public static NetworkManagerSystem singleton { get; set; }
        public bool isHost;
        public bool IsHost() => isHost;
    }
}

namespace RoR2.UI
{
    public sealed class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
        public bool isCursorVisible;
    }

    public static class ConsoleWindow
    {
        public static bool shown;
        public static bool IsShown() => shown;
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
    }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state;
        /// <summary>
        /// No OnExit or OnEnter runs in this stub, while the game's machine exits the current state
        /// before entering the new one.
        /// </summary>
        public void SetState(EntityState next) { if (next != null) next.outer = this; state = next; }
    }
}

namespace EntityStates.Railgunner.Weapon
{
    public class BaseFireSnipe : EntityState
    {
        public static event Action<BaseFireSnipe> onFireSnipe;
        public static event Action<RoR2.DamageInfo> onWeakPointHit;

        /// <summary>Fires the shot from the machine, then reports a weak-point hit when it made one.</summary>
        public static void Fire(EntityStateMachine machine, bool weakPointHit)
        {
            var shot = new BaseFireSnipe();
            machine.SetState(shot);
            onFireSnipe?.Invoke(shot);
            if (weakPointHit) onWeakPointHit?.Invoke(new RoR2.DamageInfo { attacker = machine.gameObject });
        }
    }
}

namespace EntityStates.Railgunner.Scope
{
    public class BaseWindUp : EntityState { }
    public class BaseWindDown : EntityState { }
    public abstract class BaseActive : EntityState { }
    public sealed class ActiveScopeHeavy : BaseActive { }
    public sealed class ActiveScopeLight : BaseActive { }
}

namespace EntityStates.Railgunner.Reload
{
    public sealed class Reloading : EntityState { }
}

namespace RewiredConsts
{
    /// <summary>The game's action ids.</summary>
    public static class Action
    {
        public const int Interact = 5, PrimarySkill = 7, SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10, Sprint = 18;
    }
}
