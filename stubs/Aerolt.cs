// Stand-in for the Aerolt mod (Aerolt.API, .UI, .Classes, .Helpers) and for Rewired's player:
// a menu that keeps registered sections and builds them when opened, an ESP pass that labels the
// world's chests, shops and printers near the crosshair, and a simple aimbot behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Aerolt.Helpers;
using Aerolt.UI;
using RoR2;
using UnityEngine;

namespace Rewired
{
    /// <summary>The action buttons the host holds.</summary>
    public sealed class Player
    {
        public readonly HashSet<int> held = new HashSet<int>();
        /// <summary>
        /// Held ids here are only those the host put in held, whereas Rewired's GetButton reads the
        /// player's mapped controls each frame.
        /// </summary>
        public bool GetButton(int actionId) => held.Contains(actionId);
    }
}

namespace Aerolt.UI
{
    public interface IAeroltSection
    {
        string Title { get; }
        GameObject Root { get; }
        bool ScrollableContent { get; }
        void Build(GameObject contentParent);
        void OnShown();
        void OnHidden();
    }
}

namespace Aerolt.API
{
    /// <summary>Keeps the sections; opening the menu builds each one once, then shows it.</summary>
    public static class AeroltAPI
    {
        public static readonly List<IAeroltSection> sections = new List<IAeroltSection>();
        static readonly HashSet<IAeroltSection> built = new HashSet<IAeroltSection>();
        public static GameObject content;
        public static bool MenuOpen { get; private set; }

        public static void RegisterSection(IAeroltSection section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            sections.Add(section);
        }

        public static void OpenMenu()
        {
            if (MenuOpen) return;
            if (!content) { content = new GameObject("Aerolt menu"); built.Clear(); }
            MenuOpen = true;
            foreach (var section in sections)
            {
                if (built.Add(section)) section.Build(content);
                section.OnShown();
            }
        }

        public static void CloseMenu()
        {
            if (!MenuOpen) return;
            MenuOpen = false;
            foreach (var section in sections) section.OnHidden();
        }
    }
}

namespace Aerolt.Helpers
{
    public static class Colors
    {
        static readonly Dictionary<string, Color> named = new Dictionary<string, Color>
        {
            ["Chest"] = new Color(1f, .85f, .2f), ["Shop"] = new Color(.3f, .9f, .4f), ["Printer"] = new Color(.7f, .5f, 1f)
        };
        public static Color GetColor(string name) => named.TryGetValue(name, out var color) ? color : Color.white;
    }
}

namespace Aerolt.Classes
{
    /// <summary>The ESP: each Draw method labels what it finds, and a label is drawn only when the cursor check passes.</summary>
    public static class Esp
    {
        /// <summary>What DrawMarker was handed this pass, for the host to print.</summary>
        public static readonly List<(string label, Color color)> drawn = new List<(string, Color)>();

        public static void Render()
        {
            drawn.Clear();
            DrawShops();
            foreach (var chest in UnityEngine.Object.FindObjectsOfType<ChestBehavior>())
                DrawChest(chest, chest.GetComponent<PurchaseInteraction>());
            var shopTerminals = UnityEngine.Object.FindObjectsOfType<MultiShopController>().SelectMany(shop => shop.terminalGameObjects).ToList();
            foreach (var terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
                if (!shopTerminals.Contains(terminal.gameObject)) DrawDuplicator("Printer", terminal);
        }

        /// <summary>True when the point is on screen within 150 pixels of the crosshair.</summary>
        public static bool CheckCursorPosition(Vector3 position)
        {
            var camera = Camera.main;
            if (!camera) return false;
            var screen = camera.WorldToScreenPoint(position);
            return screen.z > 0 && new Vector2(screen.x - Screen.width / 2f, screen.y - Screen.height / 2f).magnitude < 150f;
        }

        public static string GetLabel(PurchaseInteraction purchase) => Language.GetString(purchase.displayNameToken) + " ($" + purchase.cost + ")";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawShops()
        {
            foreach (MultiShopController shop in UnityEngine.Object.FindObjectsOfType<MultiShopController>())
            {
                ShopTerminalBehavior terminal = null;
                var names = new List<string>();
                foreach (var holder in shop.terminalGameObjects)
                {
                    terminal = holder.GetComponent<ShopTerminalBehavior>();
                    var item = PickupCatalog.GetPickupDef(terminal.CurrentPickup().pickupIndex)?.itemIndex ?? ItemIndex.None;
                    if (item != ItemIndex.None && !terminal.pickupIndexIsHidden) names.Add(Language.GetString(ItemCatalog.GetItemDef(item).nameToken));
                }
                var position = shop.transform.position;
                if (CheckCursorPosition(position)) DrawMarker(shop.gameObject, position, Colors.GetColor("Shop"), "Shop: " + string.Join(", ", names));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawDuplicator(string title, ShopTerminalBehavior terminal)
        {
            var item = PickupCatalog.GetPickupDef(terminal.CurrentPickup().pickupIndex)?.itemIndex ?? ItemIndex.None;
            if (item == ItemIndex.None) return;
            var label = title + ": " + Language.GetString(ItemCatalog.GetItemDef(item).nameToken);
            var position = terminal.transform.position;
            if (CheckCursorPosition(position)) DrawMarker(terminal.gameObject, position, Colors.GetColor("Printer"), label);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawChest(ChestBehavior chest, PurchaseInteraction purchase)
        {
            var pickup = PickupCatalog.GetPickupDef(chest.currentPickup.pickupIndex);
            var item = pickup?.itemIndex ?? ItemIndex.None;
            var label = item != ItemIndex.None ? Language.GetString(ItemCatalog.GetItemDef(item).nameToken) : GetLabel(purchase);
            var position = chest.transform.position;
            if (CheckCursorPosition(position)) DrawMarker(chest.gameObject, position, Colors.GetColor("Chest"), label);
        }

        static void DrawMarker(GameObject target, Vector3 position, Color color, string label) => drawn.Add((label, color));
    }

    /// <summary>Aerolt's aimbot: each update turns its target direction toward the nearest other living body.</summary>
    public sealed class AimbotBehavior : MonoBehaviour
    {
        Vector3? targetDirection;
        public int updates, fixedUpdates;
        public Vector3? TargetDirection => targetDirection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            updates++;
            var nearest = CharacterBody.readOnlyInstancesList.Where(body => body && body.gameObject != gameObject && body.healthComponent && body.healthComponent.alive)
                .OrderBy(body => (body.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
            targetDirection = nearest ? (nearest.transform.position - transform.position).normalized : (Vector3?)null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void FixedUpdate() => fixedUpdates++;
    }
}
