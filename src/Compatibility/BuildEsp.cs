/*
 * Patches Aerolt's ESP drawing with Harmony so that items the tracker marks as priority get a star
 * in their label and override the cursor check, and so that chests with no known item get a plain
 * marker instead. Install first resolves Aerolt's private DrawMarker and the shop's terminal
 * field, then publishes the instance in a static slot that the static patch methods read. It
 * applies one transpiler to DrawShops, DrawDuplicator and DrawChest, plus a prefix on DrawChest.
 * The transpiler reroutes each method's item-name call through ChestItemName or TerminalItemName,
 * and replaces its cursor check with a Details method that falls back to that check. If any step
 * fails, Dispose removes everything and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Aerolt.Classes;
using Aerolt.Helpers;
using AeroLTPlus.ItemTracker;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace AeroLTPlus.Compatibility
{
    internal sealed class BuildEsp : IDisposable
    {
        /// <summary>
        /// Harmony calls the patch methods statically, so they reach the tracker, delegate and
        /// field accessor through this single active instance; it is null whenever no patches are
        /// live.
        /// </summary>
        static BuildEsp? current;

        internal bool Installed { get; private set; }

        readonly InventoryTracker tracker;
        readonly ManualLogSource log;
        readonly Harmony hooks = new("aeroltplus.ror2.buildesp");

        // Aerolt's private ESP methods, delegates and references are cached before patching.
        Action<GameObject, Vector3, Color, string>? drawMarker;
        /// <summary>
        /// Assigned in Install before any patch is applied; it is null only until then.
        /// </summary>
        AccessTools.FieldRef<MultiShopController, GameObject[]> shopTerminals = null!;

        internal BuildEsp(InventoryTracker tracker, ManualLogSource log)
        {
            this.tracker = tracker;
            this.log = log;
        }

        internal void Install()
        {
            try
            {
                drawMarker = (Action<GameObject, Vector3, Color, string>)
                    Require(typeof(Esp), "DrawMarker").CreateDelegate(typeof(Action<GameObject, Vector3, Color, string>));
                shopTerminals = AccessTools.FieldRefAccess<MultiShopController, GameObject[]>("terminalGameObjects");
                // Set before the first Patch call, because a patched method may run as soon as it
                // is patched and would then read current.
                current = this;

                var transform = new HarmonyMethod(Require(typeof(BuildEsp), nameof(AddBuildPriority)));
                hooks.Patch(Require(typeof(Esp), "DrawShops"), transpiler: transform);
                hooks.Patch(Require(typeof(Esp), "DrawDuplicator", typeof(string), typeof(ShopTerminalBehavior)), transpiler: transform);
                // Besides the shared transpiler, DrawChest gets a prefix that can skip it entirely
                // for chests with no known item.
                hooks.Patch(Require(typeof(Esp), "DrawChest", typeof(ChestBehavior), typeof(PurchaseInteraction)),
                    new HarmonyMethod(Require(typeof(BuildEsp), nameof(HandleUnknownChest), typeof(ChestBehavior), typeof(PurchaseInteraction))),
                    transpiler: transform);
                Installed = true;
                log.LogInfo("Build priorities ready in Aerolt ESP.");
            }
            catch (Exception error)
            {
                // current equals this only once patching has begun, so Dispose removes whatever
                // hooks were applied before the failure; an earlier failure leaves nothing
                // patched, and Dispose returns early.
                Dispose();
                log.LogWarning($"Build priorities unavailable in Aerolt ESP: {error.GetBaseException().Message}");
            }
        }

        public void Dispose()
        {
            // Only the active instance may unpatch, so disposing a stale or never-installed
            // instance neither removes the shared hooks nor clears current.
            if (current != this) return;
            current = null;
            Installed = false;
            hooks.UnpatchSelf();
        }

        static IEnumerable<CodeInstruction> AddBuildPriority(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var code = instructions.ToList();
            bool shops = original.Name == "DrawShops";
            bool chest = original.Name == "DrawChest";
            // generalObject is what the Details method receives: the shop local in DrawShops,
            // argument 0 (the chest) in DrawChest and argument 1 (the terminal) in DrawDuplicator;
            // itemObject is what the name method receives, which in DrawShops is the terminal
            // local instead.
            var generalObject = shops ? LoadLocal<MultiShopController>(original) : new CodeInstruction(chest ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1);
            var itemObject = shops ? LoadLocal<ShopTerminalBehavior>(original) : generalObject.Clone();

            var itemDef = Require(typeof(ItemCatalog), nameof(ItemCatalog.GetItemDef), typeof(ItemIndex));
            var getString = Require(typeof(Language), nameof(Language.GetString), typeof(string));
            var nameToken = AccessTools.Field(typeof(ItemDef), nameof(ItemDef.nameToken));
            int itemDefIndex = FindCall(code, itemDef);
            // The original sequence must be call GetItemDef, then ldfld nameToken, then call
            // GetString; any other shape throws, which Install catches and turns into a full
            // unpatch.
            if (itemDefIndex + 2 >= code.Count || !code[itemDefIndex + 1].LoadsField(nameToken) || !code[itemDefIndex + 2].Calls(getString))
                throw new InvalidOperationException($"Unexpected item label in {original.Name}.");
            // Trace of the rewrite: the ItemIndex stays on the stack, the GetItemDef call becomes
            // a load of the chest or terminal, the field load becomes a no-op, and the GetString
            // call now targets ChestItemName or TerminalItemName, which take both values and leave
            // one string exactly as before.
            code[itemDefIndex].opcode = itemObject.opcode;
            code[itemDefIndex].operand = itemObject.operand;
            code[itemDefIndex + 1].opcode = OpCodes.Nop;
            code[itemDefIndex + 1].operand = null;
            code[itemDefIndex + 2].operand = chest
                ? Require(typeof(BuildEsp), nameof(ChestItemName), typeof(ItemIndex), typeof(ChestBehavior))
                : Require(typeof(BuildEsp), nameof(TerminalItemName), typeof(ItemIndex), typeof(ShopTerminalBehavior));

            int cursor = FindCall(code, Require(typeof(Esp), nameof(Esp.CheckCursorPosition), typeof(Vector3)));
            var details = shops
                ? Require(typeof(BuildEsp), nameof(ShopDetails), typeof(Vector3), typeof(MultiShopController))
                : chest
                    ? Require(typeof(BuildEsp), nameof(ChestDetails), typeof(Vector3), typeof(ChestBehavior))
                    : Require(typeof(BuildEsp), nameof(TerminalDetails), typeof(Vector3), typeof(ShopTerminalBehavior));
            // The Vector3 argument stays on the stack; the cursor call becomes a load of
            // generalObject, followed by a call to the matching Details method, which returns a
            // bool just as CheckCursorPosition did.
            code[cursor].opcode = generalObject.opcode;
            code[cursor].operand = generalObject.operand;
            code.Insert(cursor + 1, new CodeInstruction(OpCodes.Call, details));
            return code;
        }

        /// <summary>
        /// An empty parameter list passes null, so the method is looked up by name alone; a missing
        /// method throws instead of returning null.
        /// </summary>
        static MethodInfo Require(Type type, string name, params Type[] parameters)
            => AccessTools.DeclaredMethod(type, name, parameters.Length == 0 ? null : parameters)
                ?? throw new MissingMethodException(type.FullName, name);

        static int FindCall(List<CodeInstruction> code, MethodInfo called)
        {
            int found = code.FindIndex(instruction => instruction.Calls(called));
            // Exactly one call must exist, so a missing or repeated call aborts the patch rather
            // than rewriting the wrong site.
            if (found < 0 || code.FindIndex(found + 1, instruction => instruction.Calls(called)) >= 0)
                throw new InvalidOperationException($"Expected one call to {called.Name} in Aerolt ESP.");
            return found;
        }

        static CodeInstruction LoadLocal<T>(MethodBase original)
        {
            // Single throws unless the method has exactly one local of type T; Ldloc_S takes a
            // byte, so the local index must be below 256.
            var local = original.GetMethodBody()!.LocalVariables.Single(variable => variable.LocalType == typeof(T));
            return new CodeInstruction(OpCodes.Ldloc_S, (byte)local.LocalIndex);
        }

        /// <summary>
        /// Prefix for DrawChest, with its arguments taken by position: returning true lets Aerolt
        /// draw the chest normally when its pickup resolves to an item or equipment; otherwise a
        /// plain marker in the chest colour is drawn and the original is skipped.
        /// </summary>
        static bool HandleUnknownChest(ChestBehavior __0, PurchaseInteraction __1)
        {
            var pickup = PickupCatalog.GetPickupDef(__0.currentPickup.pickupIndex);
            if (pickup != null && (pickup.itemIndex != ItemIndex.None || pickup.equipmentIndex != EquipmentIndex.None)) return true;
            current!.drawMarker!(__1.gameObject, __1.transform.position, Colors.GetColor("Chest"), Esp.GetLabel(__1));
            return false;
        }

        static bool ShopDetails(Vector3 point, MultiShopController shop)
        {
            // Checking HasPriorityItems first avoids walking the terminals when nothing is
            // starred; one qualifying terminal is enough to return true for the whole shop.
            if (current!.tracker.HasPriorityItems)
            {
                var terminals = current.shopTerminals(shop);
                if (terminals != null)
                    foreach (var gameObject in terminals)
                        if (gameObject && gameObject.TryGetComponent(out ShopTerminalBehavior terminal) && PriorityOffer(terminal)) return true;
            }
            return Esp.CheckCursorPosition(point);
        }

        static bool TerminalDetails(Vector3 point, ShopTerminalBehavior terminal)
            => PriorityOffer(terminal) || Esp.CheckCursorPosition(point);

        /// <summary>
        /// Command chests and chests already opened never count, whatever item they hold.
        /// </summary>
        static bool ChestDetails(Vector3 point, ChestBehavior chest)
            => (current!.tracker.HasPriorityItems && IsRegularDrop(chest) && current.tracker.IsPriority(ItemAt(chest.currentPickup.pickupIndex)))
                || Esp.CheckCursorPosition(point);

        static bool PriorityOffer(ShopTerminalBehavior terminal)
            => current!.tracker.HasPriorityItems
                && IsOpenOffer(terminal)
                && current.tracker.IsPriority(ItemAt(terminal.CurrentPickup().pickupIndex));

        /// <summary>
        /// Pickups that are not items, such as equipment, and unknown pickups map to
        /// ItemIndex.None.
        /// </summary>
        static ItemIndex ItemAt(PickupIndex pickup)
            => PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None;

        static bool IsRegularDrop(ChestBehavior chest) => !chest.isCommandChest && !chest.isChestOpened;

        /// <summary>
        /// Hidden, purchased or unavailable offers never count as priority, so their labels get no
        /// star and their Details result falls back to the cursor check.
        /// </summary>
        static bool IsOpenOffer(ShopTerminalBehavior terminal)
            => terminal && !terminal.pickupIndexIsHidden && !terminal.NetworkhasBeenPurchased
                && terminal.TryGetComponent(out PurchaseInteraction purchase) && purchase.available;

        /// <summary>
        /// The star uses the same drop tests as ChestDetails, apart from HasPriorityItems.
        /// </summary>
        static string ChestItemName(ItemIndex item, ChestBehavior chest)
            => ItemName(item, current!.tracker.IsPriority(item) && IsRegularDrop(chest));

        static string TerminalItemName(ItemIndex item, ShopTerminalBehavior terminal)
            => ItemName(item, current!.tracker.IsPriority(item) && IsOpenOffer(terminal));

        static string ItemName(ItemIndex item, bool priority)
        {
            // Repeats the lookup the transpiled code used to do inline; for a priority item, a
            // label such as "Name" becomes "★ Name".
            string name = Language.GetString(ItemCatalog.GetItemDef(item).nameToken);
            return priority ? $"★ {name}" : name;
        }
    }
}
