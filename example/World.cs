// The host's part: a tiny solo run built through the stand-ins (a player with a camera rig, a few
// enemies, items, survivors, a chest, a shop and a printer), the loader's start of Plugin, one
// frame as Unity runs it, and what a player sees: the camera, the Aim+ status, the overlay, the
// ESP labels and the open menu's controls. Program.cs and the tests drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aerolt.API;
using Aerolt.Classes;
using AeroLTPlus;
using EntityStates;
using EntityStates.Railgunner.Reload;
using EntityStates.Railgunner.Scope;
using EntityStates.Railgunner.Weapon;
using RoR2;
using RoR2.CameraModes;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Every GameObject it creates is recorded, and Dispose destroys them and resets the shared
    /// static state the plug-in touches.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Column 0 is the id: it is the Items key, the icon address suffix and the value tested
        /// for the DLC requirement. Tags are comma-separated ItemTag names.
        /// </summary>
        static readonly string[][] ItemTable =
        [
            // id, token, English, Russian, tier, tags
            ["Syringe", "ITEM_SYRINGE_NAME", "Soldier's Syringe", "Шприц солдата", "Tier1", "Damage"],
            ["Hoof", "ITEM_HOOF_NAME", "Paul's Goat Hoof", "Козье копыто Пола", "Tier1", "Utility,SprintRelated"],
            ["Medkit", "ITEM_MEDKIT_NAME", "Medkit", "Аптечка", "Tier1", "Healing"],
            ["Infusion", "ITEM_INFUSION_NAME", "Infusion", "Вливание", "Tier2", "Utility,OnKillEffect"],
            ["Behemoth", "ITEM_BEHEMOTH_NAME", "Brilliant Behemoth", "Блестящий бегемот", "Tier3", "Damage"],
            ["Clover", "ITEM_CLOVER_NAME", "57 Leaf Clover", "57-листный клевер", "Tier3", "Utility"],
            ["LunarDagger", "ITEM_LUNARDAGGER_NAME", "Shaped Glass", "Гранёное стекло", "Lunar", "Damage"],
            ["MissileVoid", "ITEM_MISSILEVOID_NAME", "Plasma Shrimp", "Плазменная креветка", "VoidTier2", "Damage"],
        ];
        /// <summary>
        /// Column 1 is the name SetSurvivor matches, and columns 4 to 7 become the skill names of
        /// the four skill slots.
        /// </summary>
        static readonly string[][] SurvivorTable =
        [
            // body, name, English, Russian, primary, secondary, utility, special
            ["CommandoBody", "Commando", "Commando", "Коммандо", "FirePistol", "FireFMJ", "Roll", "Barrage"],
            ["RailgunnerBody", "Railgunner", "Railgunner", "Рельсотронщица", "FireSnipeLight", "FireSnipeHeavy", "Polar Mine", "Supercharge"],
            ["LoaderBody", "Loader", "Loader", "Погрузчица", "SwingFist", "Grapple", "ChargeFist", "Pylon"],
        ];

        /// <summary>
        /// Destroyed all together in Dispose.
        /// </summary>
        readonly List<GameObject> made = new();
        /// <summary>
        /// One inactive projectile prefab per SkillDef. SetSurvivor reuses a def with the same
        /// skill name, so a prefab outlives body changes.
        /// </summary>
        readonly Dictionary<SkillDef, GameObject> projectiles = new();
        /// <summary>
        /// Case-insensitive, so "give syringe" finds "Syringe".
        /// </summary>
        public readonly Dictionary<string, ItemDef> Items = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<SurvivorDef> Survivors = new();
        public readonly List<CharacterBody> Enemies = new();
        public readonly List<ChestBehavior> Chests = new();
        public readonly List<ShopTerminalBehavior> Terminals = new();
        public readonly LocalUser User = new() { inputPlayer = new Rewired.Player() };
        public CharacterBody Body { get; private set; }
        public CameraRigController Rig { get; private set; }
        public Inventory Inventory { get; private set; }
        public Plugin Plugin { get; private set; }
        public GameObject PluginObject { get; private set; }
        public GameObject Vehicle { get; private set; }
        public AimbotBehavior PlayerAimbot { get; private set; }
        public AimbotBehavior EnemyAimbot { get; private set; }
        public LobbyManager Lobby { get; } = new() { isInLobby = true, ownsLobby = true };

        public World(string dataFolder)
        {
            // The plug-in's config path points into the data folder given to Program.
            BepInEx.Paths.ConfigPath = dataFolder;
            Screen.width = 1920; Screen.height = 1080;
            // Say writes each token into both languages, so switching currentLanguageName from
            // "en" to "RU" changes every shown name.
            var english = new RoR2.Language("en"); var russian = new RoR2.Language("RU");
            RoR2.Language.currentLanguageName = "en";
            void Say(string token, string en, string ru) { english.SetStringByToken(token, en); russian.SetStringByToken(token, ru); }

            var dlc = ScriptableObject<ExpansionDef>("DLC1"); dlc.nameToken = "DLC1_NAME"; Say("DLC1_NAME", "Survivors of the Void", "Выжившие из Пустоты");
            foreach (var row in ItemTable)
            {
                var item = ScriptableObject<ItemDef>(row[0]);
                item.nameToken = row[1]; item.tier = Enum.Parse<ItemTier>(row[4]);
                item.tags = row[5].Split(',').Select(Enum.Parse<ItemTag>).ToArray();
                // Only Plasma Shrimp requires the expansion.
                item.requiredExpansion = row[0] == "MissileVoid" ? dlc : null;
                item.pickupIconReference = new AssetReference("icons/" + row[0]);
                // The sprite is registered under the same address the item's icon reference points
                // at.
                Addressables.assets["icons/" + row[0]] = new Sprite { name = row[0] };
                Say(row[1], row[2], row[3]);
                Items[row[0]] = item;
            }
            // The catalog is filled in one call, after every row is built.
            ItemCatalog.SetItemDefs(Items.Values.ToArray());

            foreach (var row in SurvivorTable)
            {
                var survivor = ScriptableObject<SurvivorDef>(row[1]);
                // The prefab stays inactive; SetSurvivor uses only its name, adding "(Clone)", for
                // the player body.
                survivor.bodyPrefab = new GameObject(row[0]) { }; survivor.bodyPrefab.SetActive(false); made.Add(survivor.bodyPrefab);
                survivor.cachedName = row[1]; survivor.displayNameToken = row[1].ToUpperInvariant() + "_BODY_NAME";
                Say(survivor.displayNameToken, row[2], row[3]);
                Survivors.Add(survivor);
            }
            SurvivorCatalog.SetSurvivorDefs(Survivors.ToArray());
            Say("CHEST1_NAME", "Chest", "Сундук"); Say("MULTISHOP_TERMINAL_NAME", "Multishop Terminal", "Терминал");
            Say("DUPLICATOR_NAME", "3D Printer", "3D-принтер");

            var session = Make("Run"); Run.instance = session.AddComponent<Run>(); Stage.instance = session.AddComponent<Stage>();
            NetworkManagerSystem.singleton = Make("NetworkManager").AddComponent<NetworkManagerSystem>();
            ProjectileManager.instance = Make("ProjectileManager").AddComponent<ProjectileManager>();
            // SetLobby writes to NetworkManagerSystem.singleton, so it must follow the line that
            // creates it.
            SetLobby("solo");
            RoR2Application.loadFinished = true;

            // The player's master carries the Inventory that Give changes.
            var master = Make("PlayerMaster"); master.AddComponent<CharacterMaster>(); Inventory = master.AddComponent<Inventory>();
            User.cachedMaster = master.GetComponent<CharacterMaster>();
            User.eventSystem = Make("EventSystem").AddComponent<MPEventSystem>();
            var camera = Make("Main Camera").AddComponent<Camera>();
            Rig = Make("CameraRig").AddComponent<CameraRigController>();
            Rig.sceneCam = camera; Rig.localUserViewer = User;
            User.cameraRigController = Rig;
            // Clearing first leaves this user as the only local user.
            LocalUserManager.ClearUsers(); LocalUserManager.AddUser(User);
            // Needs Rig and User.cachedMaster, which are set just above.
            SetSurvivor("Commando");

            // Lemurian stands almost straight ahead, Golem has the weak point, Wisp is elite and
            // Beetle Queen is a far boss. The second aimbot sits on the Lemurian.
            Enemy("Lemurian", new Vector3(1, 0, 30), false, false, false);
            Enemy("Golem", new Vector3(-6, 0, 40), true, false, false);
            Enemy("Elite Wisp", new Vector3(8, 2, 25), false, true, false);
            Enemy("Beetle Queen", new Vector3(0, 0, 80), false, false, true);
            EnemyAimbot = Enemies[0].gameObject.AddComponent<AimbotBehavior>();
            var wall = Make("Wall"); wall.transform.position = new Vector3(-20, 0, 30);
            // A 6 by 8 by 1 collider to the left of the enemies.
            wall.AddComponent<BoxCollider>().size = new Vector3(6, 8, 1);

            Chests.Add(Chest("Chest", new Vector3(15, 0, 20), Offer("Syringe")));
            // The second chest holds PickupIndex.none.
            Chests.Add(Chest("Strange chest", new Vector3(-15, 0, 20), PickupIndex.none));
            var shop = Make("Multishop"); shop.transform.position = new Vector3(-10, 0, 15);
            // Three terminals one metre apart at x -11, -10 and -9, all belonging to one
            // multishop.
            shop.AddComponent<MultiShopController>().terminalGameObjects = new[] { "Hoof", "Medkit", "Infusion" }
                .Select((id, index) => Terminal("Terminal " + (index + 1), new Vector3(-11 + index, 0, 15), id, "MULTISHOP_TERMINAL_NAME").gameObject).ToArray();
            // The printer is a lone terminal with the duplicator name, outside the multishop.
            Terminal("Printer", new Vector3(10, 0, 18), "Clover", "DUPLICATOR_NAME");
        }

        T ScriptableObject<T>(string name) where T : UnityEngine.ScriptableObject, new() => new T { name = name };

        GameObject Make(string name, Vector3 position = default)
        {
            var created = new GameObject(name); created.transform.position = position; made.Add(created);
            return created;
        }

        /// <summary>
        /// Item id to item index to pickup index; this depends on ItemCatalog being set, so it is
        /// called only after that.
        /// </summary>
        static PickupIndex Offer(string id) => PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(id));

        ChestBehavior Chest(string name, Vector3 position, PickupIndex pickup)
        {
            var chest = Make(name, position);
            var purchase = chest.AddComponent<PurchaseInteraction>(); purchase.displayNameToken = "CHEST1_NAME"; purchase.cost = 25;
            var behaviour = chest.AddComponent<ChestBehavior>(); behaviour.currentPickup = new UniquePickup(pickup);
            return behaviour;
        }

        ShopTerminalBehavior Terminal(string name, Vector3 position, string id, string token)
        {
            var holder = Make(name, position);
            var purchase = holder.AddComponent<PurchaseInteraction>(); purchase.displayNameToken = token; purchase.cost = 40;
            var terminal = holder.AddComponent<ShopTerminalBehavior>(); terminal.pickup = new UniquePickup(Offer(id));
            Terminals.Add(terminal);
            return terminal;
        }

        CharacterBody Enemy(string name, Vector3 position, bool weakPoint, bool elite, bool boss)
        {
            var body = Character(name, position, TeamIndex.Monster, weakPoint);
            body.isElite = elite; body.isBoss = boss;
            Enemies.Add(body);
            return body;
        }

        /// <summary>A body with health, team, motor and hurtboxes; a weak point sits 1.6 m above the centre.</summary>
        CharacterBody Character(string name, Vector3 position, TeamIndex team, bool weakPoint)
        {
            var holder = Make(name, position);
            var body = holder.AddComponent<CharacterBody>();
            holder.AddComponent<HealthComponent>(); holder.AddComponent<TeamComponent>().teamIndex = team; holder.AddComponent<CharacterMotor>();
            var boxes = new List<HurtBox>();
            // Each hurtbox is a child of the body, placed at a world position. Place therefore
            // moves the hurtboxes explicitly.
            HurtBox Box(Vector3 offset, float radius, bool sniper)
            {
                var zone = new GameObject(name + (sniper ? " weak point" : " hurtbox")); zone.transform.SetParent(holder.transform);
                zone.transform.position = position + offset; made.Add(zone);
                zone.AddComponent<SphereCollider>().radius = radius;
                var box = zone.AddComponent<HurtBox>(); box.healthComponent = body.healthComponent; box.isSniperTarget = sniper;
                return box;
            }
            boxes.Add(Box(Vector3.zero, 1f, false));
            // The weak point is a 0.4 m sphere, smaller than the 1 m body sphere.
            if (weakPoint) boxes.Add(Box(new Vector3(0, 1.6f, 0), .4f, true));
            holder.AddComponent<HurtBoxGroup>().hurtBoxes = boxes.ToArray();
            return body;
        }

        /// <summary>Replaces the player's body with the named survivor's, keeping the view.</summary>
        public void SetSurvivor(string name)
        {
            // First throws InvalidOperationException for an unknown name; Program reports it.
            var survivor = Survivors.First(entry => entry.cachedName.Equals(name, StringComparison.OrdinalIgnoreCase));
            var row = SurvivorTable.First(entry => entry[1] == survivor.cachedName);
            // The old body is destroyed, and the new one starts at the origin.
            if (Body) UnityEngine.Object.Destroy(Body.gameObject);
            Body = Character(survivor.bodyPrefab.name + "(Clone)", Vector3.zero, TeamIndex.Player, false);
            Body.isPlayerControlled = true; Body.master = User.cachedMaster;
            Body.gameObject.AddComponent<InputBankTest>(); Body.gameObject.AddComponent<CameraTargetParams>();
            var locator = Body.gameObject.AddComponent<SkillLocator>();
            GenericSkill Skill(string skillName)
            {
                var skill = Body.gameObject.AddComponent<GenericSkill>();
                // A def already holding this skill name is reused, so its projectile prefab is
                // found again; only a new def gets a new prefab below.
                skill.skillDef = projectiles.Keys.FirstOrDefault(def => def.skillName == skillName) ?? new SkillDef { name = skillName, skillName = skillName };
                if (!projectiles.ContainsKey(skill.skillDef))
                {
                    var prefab = new GameObject(skillName + "Projectile"); prefab.SetActive(false); made.Add(prefab);
                    // Every projectile prefab flies forward at 60.
                    prefab.AddComponent<ProjectileSimple>().desiredForwardSpeed = 60f;
                    projectiles[skill.skillDef] = prefab;
                }
                return skill;
            }
            locator.primary = Skill(row[4]); locator.secondary = Skill(row[5]); locator.utility = Skill(row[6]); locator.special = Skill(row[7]);
            // Machine finds these two state machines by their names "Weapon" and "Scope".
            Body.gameObject.AddComponent<EntityStateMachine>().customName = "Weapon";
            Body.gameObject.AddComponent<EntityStateMachine>().customName = "Scope";
            PlayerAimbot = Body.gameObject.AddComponent<AimbotBehavior>();
            // The camera rig and the local user both switch to the new body.
            User.cachedBody = Body; Rig.targetBody = Body; Rig.nextTarget = Body.gameObject;
        }

        /// <summary>Adds Plugin to a GameObject as the loader does, so its Awake runs.</summary>
        public Plugin Start()
        {
            PluginObject = Make("BepInEx_Manager");
            // AddComponent runs Plugin's Awake, so this must come before the first Step.
            return Plugin = PluginObject.AddComponent<Plugin>();
        }

        /// <summary>One frame: time, Plugin.Update, the camera rig, Aerolt's aimbot and ESP, then OnGUI on repaint.</summary>
        public void Step(int frames = 1)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                // Each frame advances game time and unscaled time by one deltaTime.
                Time.frameCount++; Time.time += Time.deltaTime; Time.unscaledTime += Time.deltaTime;
                // Enemies with a speed move by velocity times deltaTime and keep that speed.
                foreach (var enemy in Enemies.Where(enemy => enemy && enemy.characterMotor.velocity != Vector3.zero))
                    Place(enemy, enemy.transform.position + enemy.characterMotor.velocity * Time.deltaTime, enemy.characterMotor.velocity);
                // Skipped once Quit has destroyed the plug-in's object.
                if (PluginObject) PluginObject.SendMessage("Update");
                Rig.Update();
                // PlayerAimbot changes with each SetSurvivor, so the current ones are gathered
                // every frame.
                foreach (var aimbot in new[] { PlayerAimbot, EnemyAimbot }.Where(aimbot => aimbot))
                {
                    aimbot.gameObject.SendMessage("Update"); aimbot.gameObject.SendMessage("FixedUpdate");
                }
                Esp.Render();
                // Cleared just before OnGUI, so Overlay describes only this frame's drawing.
                GUI.drawn.Clear();
                Event.current = new UnityEngine.Event { type = UnityEngine.EventType.Repaint };
                if (PluginObject) PluginObject.SendMessage("OnGUI");
                // Emptied last, so a "press" is seen by one Update and one OnGUI only.
                UnityEngine.Input.pressed.Clear();
            }
        }

        /// <summary>Moves an enemy, with its hurtboxes, to a point and gives it a speed.</summary>
        public void Place(CharacterBody enemy, Vector3 at, Vector3 velocity = default)
        {
            // Moving the enemy from (1,0,30) to (1,0,20) gives an offset of (0,0,-10) for the body
            // and every hurtbox, so the weak point stays 1.6 m above the centre.
            var moved = at - enemy.transform.position;
            foreach (var part in new[] { enemy.transform }.Concat(enemy.hurtBoxGroup.hurtBoxes.Select(box => box.transform))) part.position += moved;
            enemy.characterMotor.velocity = velocity;
        }

        /// <summary>
        /// The cast throws if the rig's mode data is of another type.
        /// </summary>
        public CameraModePlayerBasic.InstanceData View => (CameraModePlayerBasic.InstanceData)Rig.cameraModeInstanceData;

        /// <summary>
        /// PitchYawPair takes pitch first, so the arguments are swapped here.
        /// </summary>
        public void SetView(float yaw, float pitch) { View.pitchYaw = new PitchYawPair(pitch, yaw); }

        public void SetLobby(string kind)
        {
            // Only "solo" is single player, and only "client" is not host. "solo" and "client"
            // have no lobby manager; any other word, including an unknown one, uses Lobby, whose
            // type defaults to Public.
            RoR2Application.isInSinglePlayer = kind == "solo";
            NetworkManagerSystem.singleton.isHost = kind != "client";
            PlatformSystems.lobbyManager = kind is "solo" or "client" ? null : Lobby;
            Lobby.currentLobbyType = kind switch { "private" => LobbyType.Private, "friends" => LobbyType.FriendsOnly, "invite" => LobbyType.Invite, _ => LobbyType.Public };
        }

        /// <summary>Puts the body in a plain vehicle, in the airship (which also takes the camera), or out again.</summary>
        public void SetVehicle(string kind)
        {
            // The seat and the override camera are cleared first, so "off" leaves neither.
            if (Vehicle) UnityEngine.Object.Destroy(Vehicle);
            Body.currentVehicle = null; Rig.overrideCam = null;
            if (kind == "off") return;
            Vehicle = Make(kind == "airship" ? "Airship" : "Vehicle");
            Body.currentVehicle = Vehicle.AddComponent<VehicleSeat>();
            if (kind == "airship") Rig.overrideCam = Vehicle.AddComponent<SojournVehicleBase>();
        }

        /// <summary>
        /// Maps slot names to the Rewired action ids that Attack holds and Fire reads.
        /// </summary>
        static readonly Dictionary<string, int> Slots = new() { ["primary"] = RewiredConsts.Action.PrimarySkill, ["secondary"] = RewiredConsts.Action.SecondarySkill, ["utility"] = RewiredConsts.Action.UtilitySkill, ["special"] = RewiredConsts.Action.SpecialSkill };

        /// <summary>Holds one skill button, or none with "off".</summary>
        public void Attack(string slot)
        {
            // All four are released first, so at most one skill is held; "off" or an unknown slot
            // leaves none.
            foreach (var action in Slots.Values) User.inputPlayer.held.Remove(action);
            if (Slots.TryGetValue(slot, out var held)) User.inputPlayer.held.Add(held);
        }

        EntityStateMachine Machine(string name) => Body.GetComponents<EntityStateMachine>().First(machine => machine.customName == name);

        public void SetScope(string phase) => Machine("Scope").SetState(phase switch
        {
            "up" => new BaseWindUp(), "light" => new ActiveScopeLight(), "heavy" => new ActiveScopeHeavy(), "down" => new BaseWindDown(), _ => null
        });

        public void SetReload(bool on) => Machine("Weapon").SetState(on ? new Reloading() : null);

        public void Snipe(bool weakPoint) => BaseFireSnipe.Fire(Machine("Weapon"), weakPoint);

        /// <summary>Fires the held skill's projectile through ProjectileManager; false when no skill is held.</summary>
        public bool Fire()
        {
            // With no skill action held, the default entry has a null key, the switch gives null,
            // and Fire returns false.
            var slot = Slots.FirstOrDefault(entry => User.inputPlayer.held.Contains(entry.Value)).Key;
            var locator = Body.skillLocator;
            var skill = slot switch { "primary" => locator.primary, "secondary" => locator.secondary, "utility" => locator.utility, "special" => locator.special, _ => null };
            if (!skill) return false;
            // Fired from the body's aim origin in the scene camera's rotation, using the prefab
            // stored for that skill's def.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectiles[skill.skillDef], owner = Body.gameObject, position = Body.inputBank.aimOrigin, rotation = Rig.sceneCam.transform.rotation
            });
            return true;
        }

        /// <summary>
        /// A negative count removes that many; an unknown id throws KeyNotFoundException.
        /// </summary>
        public void Give(string id, int count) { if (count >= 0) Inventory.GiveItem(Items[id].itemIndex, count); else Inventory.RemoveItem(Items[id].itemIndex, -count); }

        public void LoadScene(string name) => SceneManager.LoadScene(name);

        /// <summary>Unity's teardown of the plug-in: OnDestroy, then the object goes.</summary>
        public void Quit()
        {
            // Does nothing when Start never ran or Quit has already destroyed the object, so
            // Dispose can call it again.
            if (!PluginObject) return;
            PluginObject.SendMessage("OnDestroy");
            UnityEngine.Object.Destroy(PluginObject);
        }

        public void Dispose()
        {
            Quit();
            // Closes the menu, clears its sections and destroys its content, so static AeroltAPI
            // state is reset when a World is disposed.
            AeroltAPI.CloseMenu();
            AeroltAPI.sections.Clear();
            if (AeroltAPI.content) UnityEngine.Object.Destroy(AeroltAPI.content);
            foreach (var created in made) UnityEngine.Object.Destroy(created);
            UnityEngine.Input.held.Clear(); UnityEngine.Input.pressed.Clear();
            LocalUserManager.ClearUsers();
        }

        // What a player sees.

        static string F(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// F prints at most one decimal with a point, e.g. 12.25 as "12.2" or "12.3".
        /// </summary>
        public string Camera => $"camera yaw {F(View.pitchYaw.yaw)}° pitch {F(View.pitchYaw.pitch)}°";

        public string AimStatus => Plugin.Aim.StatusText(Plugin.Text);

        /// <summary>The ring is 48 drawn segments and a marker 4; a diamond's segments are turned.</summary>
        public string Overlay
        {
            get
            {
                // With 48 or more draws, the first 48 are taken as the ring. The ring's bounding
                // box gives left 900 and right 1020, so the centre x is 960 and the radius is 60.
                var drawn = GUI.drawn;
                if (drawn.Count == 0) return "overlay: nothing";
                var parts = new List<string>();
                var ring = drawn.Count >= 48 ? drawn.Take(48).SelectMany(draw => draw.corners).ToArray() : null;
                if (ring != null)
                {
                    float left = ring.Min(p => p.x), right = ring.Max(p => p.x), top = ring.Min(p => p.y), bottom = ring.Max(p => p.y);
                    parts.Add($"ring centre ({F((left + right) / 2)}, {F((top + bottom) / 2)}) radius {F((right - left) / 2)}");
                }
                // Everything after the ring, or every draw when there are fewer than 48, is taken
                // as the marker.
                var mark = drawn.Skip(ring != null ? 48 : 0).ToArray();
                if (mark.Length > 0)
                {
                    var corners = mark.SelectMany(draw => draw.corners).ToArray();
                    // A piece counts as turned when its first edge changes in both x and y by more
                    // than 0.01.
                    bool turned = mark.Any(draw => Math.Abs(draw.corners[0].y - draw.corners[1].y) > .01f && Math.Abs(draw.corners[0].x - draw.corners[1].x) > .01f);
                    parts.Add($"{(turned ? "diamond" : "square")} marker at ({F((corners.Min(p => p.x) + corners.Max(p => p.x)) / 2)}, {F((corners.Min(p => p.y) + corners.Max(p => p.y)) / 2)}) {mark[0].color}");
                }
                return "overlay: " + string.Join("; ", parts);
            }
        }

        public IEnumerable<string> EspLabels => Esp.drawn.Select(draw => $"{draw.label} {draw.color}");

        /// <summary>
        /// Counts show how often each aimbot's Update and FixedUpdate ran; a null TargetDirection
        /// prints "none".
        /// </summary>
        public string Aimbot => $"Aerolt aimbot on the player: {PlayerAimbot.updates} updates, {PlayerAimbot.fixedUpdates} fixed, direction {(PlayerAimbot.TargetDirection?.ToString() ?? "none")}; on {EnemyAimbot.name}: {EnemyAimbot.updates} updates, {EnemyAimbot.fixedUpdates} fixed";

        /// <summary>
        /// The camera, Aim+, overlay and aimbot lines come first, then one line per ESP label, then
        /// the clipboard length.
        /// </summary>
        public string Status() => string.Join(Environment.NewLine, new[] { Camera, "Aim+: " + AimStatus, Overlay, Aimbot }
            .Concat(EspLabels.Select(label => "ESP: " + label)).Concat(new[] { "clipboard: " + GUIUtility.systemCopyBuffer.Length + " characters" }));

        // The open menu's controls, in the order they sit.

        /// <summary>Visible labels and controls under the menu; a control's own caption is not listed apart.</summary>
        public List<Component> Controls()
        {
            var found = new List<Component>();
            // An inactive node skips its whole subtree. Under a control, texts are not listed, but
            // nested controls still are.
            void Walk(Transform node, bool inControl)
            {
                if (!node.gameObject.activeSelf) return;
                // Button is checked first, then Toggle, Dropdown and InputField; the first one
                // found names the node.
                var control = (Component)node.GetComponent<Button>() ?? (Component)node.GetComponent<Toggle>() ?? (Component)node.GetComponent<Dropdown>() ?? node.GetComponent<InputField>();
                if (control) found.Add(control);
                else if (!inControl && node.GetComponent<Text>() is Text label && label.text.Length > 0) found.Add(label);
                for (int index = 0; index < node.childCount; index++) Walk(node.GetChild(index), inControl || control);
            }
            // The list is empty while the menu is closed.
            if (AeroltAPI.MenuOpen && AeroltAPI.content) Walk(AeroltAPI.content.transform, false);
            return found;
        }

        public static string Caption(Component control) => control switch
        {
            Button button => $"({Child(button)}){(button.interactable ? "" : " disabled")}",
            Toggle toggle => $"[{(toggle.isOn ? "x" : " ")}] {Child(toggle)}",
            Dropdown dropdown => $"<{dropdown.captionText.text}> of {string.Join(" | ", dropdown.options.Select(option => option.text))}",
            InputField field => $"field \"{field.text}\"",
            Text label => label.text,
            _ => control.name
        };

        /// <summary>
        /// Returns the text of the first child; empty when there are no children, null when that
        /// child has no Text.
        /// </summary>
        static string Child(Component control) => control.transform.childCount > 0 ? control.transform.GetChild(0).GetComponent<Text>()?.text : "";

        public string Menu() => string.Join(Environment.NewLine, Controls().Select((control, index) => $"{index + 1,3}. {Caption(control)}"));

        /// <summary>
        /// Control numbers start at 1; a number out of range or of another kind throws
        /// ArgumentException.
        /// </summary>
        T Control<T>(int number) where T : Component => Controls().ElementAtOrDefault(number - 1) as T
            ?? throw new ArgumentException($"Control {number} is not a {typeof(T).Name.ToLowerInvariant()}.");

        /// <summary>
        /// A disabled button is left unpressed without an error.
        /// </summary>
        public void Click(int number) { var button = Control<Button>(number); if (button.interactable) button.onClick.Invoke(); }
        public void Toggle(int number) { var toggle = Control<Toggle>(number); toggle.isOn = !toggle.isOn; }
        /// <summary>
        /// Options are numbered from 1 here, but Dropdown.value counts from 0.
        /// </summary>
        public void Pick(int number, int option) => Control<Dropdown>(number).value = option - 1;
        /// <summary>
        /// Raises onEndEdit with the new text, as the end of a real edit would.
        /// </summary>
        public void Type(int number, string text) { var field = Control<InputField>(number); field.text = text; field.onEndEdit.Invoke(field.text); }
        public void Hover(int number)
        {
            // A number out of range does nothing.
            foreach (var handler in Controls().ElementAtOrDefault(number - 1)?.GetComponents<IPointerEnterHandler>() ?? Array.Empty<IPointerEnterHandler>())
                handler.OnPointerEnter(new PointerEventData());
        }

        /// <summary>The number of the first control whose caption contains the text, after the given number.</summary>
        public int Find(string text, int after = 0) =>
            Controls().Select((control, index) => (control, index)).Skip(after).First(entry => Caption(entry.control).Contains(text, StringComparison.Ordinal)).index + 1;
    }
}
