/*
 * Builds the Aim+ settings page from menu controls and sends every change through State.UpdateAim.
 * Controls lays the page out from top to bottom, using the current preset, the survivor held in
 * hero and the skill slot held in slot; those two fields only choose which profile is shown and
 * edited. Every control's callback ends in Save, which either rebuilds the page, when the layout
 * depends on the change, or shows a short saved message. Edit and Scope narrow a Save to the
 * options on screen, and Tick refreshes the status line at most every 0.3 seconds while the page
 * is visible.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AeroLTPlus.Core;

namespace AeroLTPlus.UI
{
    internal sealed class AimTab : MenuSection
    {
        internal AimTab(Plugin plugin) : base(plugin) { }
        internal override string Title => "Aim+";

        /// <summary>
        /// A null hero means the global profile is being edited. Together with slot it forms the
        /// override key, and both fields keep their values across Rebuild. nextStatus holds the
        /// unscaled time before which Tick skips the status refresh.
        /// </summary>
        string hero; SkillSlot slot; Text status; Toggle enable; float nextStatus;

        protected override void Controls(GameObject root)
        {
            // The status label is created first and filled at once, so it is not blank until the
            // first Tick.
            status = Label(root, "", 14, default, 23); ShowStatus();
            enable = Toggle(root, L("Enable Aim Assist", "Включить помощь в наведении"), Settings.EnableAim,
                L("Adds correction to your normal look input in an eligible run.", "Добавляет коррекцию к штатному управлению камерой в доступном забеге."));
            Toggle(root, L("Show Aim+ circle", "Показывать круг Aim+"), Settings.FovIndicator,
                L("Draws the configured angle even when Aim+ has no target or is waiting for input.", "Показывает заданный угол, даже пока Aim+ ждёт нажатия или ищет цель."));
            Toggle(root, L("Allow on consenting private co-op host", "Разрешить на хосте приватного кооператива"), Settings.PrivateHost,
                L("Enable with the group's consent. Solo runs can use Aim+ directly.", "Включайте с согласия всех участников. В одиночном забеге Aim+ доступен сразу."));
            Key(root, L("Quick toggle", "Быстрое включение / отключение"), Settings.QuickToggle);
            Key(root, L("Activation key", "Клавиша активации"), Settings.ActivationKey);

            Header(root, L("Presets", "Пресеты"));
            var store = State.Presets;
            Select(root, L("Active preset", "Активный пресет"), store.Entries.Select(PresetName).ToArray(), store.Active,
                v => Save(store => store.Active = v, true));
            var preset = store.Current;
            // The callbacks go through store.Current instead of the captured preset, so each edit
            // lands on whatever preset is current when it runs.
            ActivationControl(root, L("Global activation", "Глобальная активация"), preset.Global.Activation, value =>
                Save(store => store.Current.Global.Activation = value));
            var row = Row(root);
            // The empty edit pushes the current preset through State.UpdateAim with no change.
            Button(row, L("Save current preset", "Сохранить пресет"), () => Run(() => { Save(_ => { }); Message(L("Preset saved.", "Пресет сохранён.")); }));
            Button(row, L("Copy preset", "Копировать пресет"), () => Run(() => Save(store =>
            {
                // The throw happens before Add, so at the 24-entry limit the list and the active
                // index are left as they were.
                if (store.Entries.Count >= AimPresets.Maximum) throw new InvalidOperationException(L("Preset limit reached.", "Достигнут предел пресетов."));
                // Round-trips the current preset through JSON to get a separate instance, with the
                // library size cap on both the encode and the decode.
                var copy = JsonFiles.Decode<AimPreset>(JsonFiles.Encode(store.Current, JsonFiles.LibraryLimit), JsonFiles.LibraryLimit);
                // Truncates before appending the suffix, so a 60-character name becomes 50
                // characters plus " copy", 55 in all.
                copy.Name = copy.Name.Length > 50 ? copy.Name[..50] : copy.Name;
                // After Add the copy is the last entry, so Count - 1 makes it the active preset.
                copy.Name += L(" copy", " копия"); store.Entries.Add(copy); store.Active = store.Entries.Count - 1;
            }, true)));
            // AimPreset.Default receives the slot index. For entries at index 3 and above the
            // user's name is carried over; the first three entries get whatever name Default gives
            // them.
            Button(row, L("Reset preset", "Сбросить пресет"), () => Run(() => { Save(store => { var replacement = AimPreset.Default(store.Active); if (store.Active >= 3) replacement.Name = store.Current.Name; store.Entries[store.Active] = replacement; }, true); Message(L("Preset reset.", "Пресет сброшен.")); }));
            // Only entries from index 3 onward get a name field, matching the reset rule above.
            if (store.Active >= 3)
                Field(root, L("Preset name", "Название пресета"), preset.Name, 60, name => Save(store => store.Current.Name = name, true));

            Header(root, L("Character and skill", "Персонаж и навык"));
            var heroes = Plugin.Catalog.Survivors;
            var options = new[] { L("Global default", "Глобальные настройки") }
                .Concat(heroes.Select(person => person.Name(Plugin.Text))).ToArray();
            // FindIndex returns -1 when the stored id is missing from the catalog, which makes
            // current 0, so the selector shows the global entry while hero still holds that id.
            int current = hero is null ? 0 : heroes.FindIndex(person => person.Id == hero) + 1;
            Select(root, L("Survivor", "Персонаж"), options, current, index =>
            {
                // Picking a survivor resets the slot to General and rebuilds, because the slot
                // selector and override toggle only exist while a survivor is chosen.
                hero = index == 0 ? null : heroes[index - 1].Id; slot = SkillSlot.General; Rebuild();
            });
            if (hero is not null)
            {
                // The list position is cast straight to SkillSlot, so these five captions must
                // follow the enum's order.
                Select(root, L("Skill slot", "Слот навыка"), new[]
                {
                    L("All skills", "Все навыки"), L("Primary (LMB)", "Основной (ЛКМ)"), L("Secondary (RMB)", "Дополнительный (ПКМ)"),
                    L("Utility (Shift)", "Вспомогательный (Shift)"), L("Special (R)", "Особый (R)")
                }, (int)slot, value => { slot = (SkillSlot)value; Rebuild(); }, L("Uses the game's actual action bindings.", "Учитывает переназначение действий в игре."));
            }
            // The global profile is always editable. A survivor and slot pair is editable only
            // when its override key exists, and Edit relies on that entry being present.
            bool active = hero is null || preset.Overrides.ContainsKey(AimPreset.Key(hero, slot));
            if (hero is not null)
                Toggle(root, L("Override inherited settings", "Переопределить наследуемые настройки"), active, value => Save(store =>
                {
                    var item = store.Current; var key = AimPreset.Key(hero, slot);
                    // Turning the override on seeds it with the values Resolve currently yields,
                    // so the slot starts from what it already used. Turning it off drops the key,
                    // and the slot inherits again.
                    if (value) item.Overrides[key] = item.Resolve(hero, slot); else item.Overrides.Remove(key);
                }, true), L("Inherit from all skills for this survivor, then the global preset.", "Настройки наследуются от персонажа, затем от глобального пресета."));

            // Options receives resolved values for display, but its edits go to the global entry
            // or to the override through Edit.
            if (active) Options(root, preset.Resolve(hero, slot));
            else Label(root, L("This slot uses the preset it inherits.", "Слот использует наследуемые настройки."), 14, default, 22);

            Header(root, L("Railgunner · Scoped Aim", "Рельсотронщица · помощь в прицеле"));
            var scope = preset.Scope;
            Toggle(root, L("Scoped Aim Assist", "Помощь в снайперском прицеле"), scope.Enabled, value => Scope(item => item.Enabled = value),
                L("Applies to heavy and light scope states.", "Действует в стандартном и альтернативном прицелах."));
            // Rebuilds so that the four scoped fields appear or disappear with the flag.
            Toggle(root, L("Override scoped values", "Отдельные значения для прицела"), scope.Override, value => Scope(item => item.Override = value, true),
                L("Use the four scoped values below.", "Использовать четыре параметра ниже."));
            if (scope.Override)
            {
                Number(root, L("Scoped strength (%)", "Сила в прицеле (%)"), scope.Strength, 0, 100, value => Scope(item => item.Strength = value));
                Number(root, L("Scoped smoothing (s)", "Плавность в прицеле (с)"), scope.Smoothing, .015f, 1.5f, value => Scope(item => item.Smoothing = value));
                Number(root, L("Scoped FOV (full °)", "FOV в прицеле (полный угол, °)"), scope.Fov, .5f, 90, value => Scope(item => item.Fov = value));
                Number(root, L("Scoped max distance (m)", "Дальность в прицеле (м)"), scope.Distance, 2, 400, value => Scope(item => item.Distance = value));
            }
            // The selected index is cast directly to WeakMode, so the caption order must match
            // that enum.
            Select(root, L("Weak-point priority", "Приоритет слабых мест"), new[] { L("Weak Points Only", "Только слабые места"), L("Prefer Weak Points", "Предпочитать слабые места"), L("Body Only", "Только обычные зоны") },
                (int)scope.Weak, value => Scope(item => item.Weak = (WeakMode)value),
                L("Prefer mode falls back to a visible ordinary hurtbox.", "Приоритетный режим допускает видимую обычную зону, если слабое место недоступно."));

            Header(root, L("Indicators", "Индикаторы"));
            Toggle(root, L("Target marker", "Метка цели"), Settings.TargetIndicator, L("Draws a small marker at the selected point.", "Показывает маленькую метку в выбранной точке."));
            Toggle(root, L("Weak-point diamond", "Ромб слабого места"), Settings.WeakIndicator, L("Distinguishes a selected sniper hurtbox.", "Выделяет выбранную снайперскую зону."));
            ColorField(root, L("Aim color", "Цвет наведения"), Settings.AimColor);
            ColorField(root, L("Weak-point color", "Цвет слабого места"), Settings.WeakColor);
            // Allowed range is 8 to 64.
            Number(root, L("Candidate budget", "Предел кандидатов"), Settings.AimCandidates, 8, 64);
            // Allowed range is 4 to 60.
            Number(root, L("Visibility-query budget", "Предел проверок видимости"), Settings.VisibilityRays, 4, 60);

            Header(root, L("Language and diagnostics", "Язык и диагностика"));
            // Index 0 means the game's language. Rebuild redraws every caption once the value
            // changes.
            Select(root, L("Language", "Язык"), new[] { L("Game language", "Язык игры"), "English", "Русский" }, (int)Settings.Language.Value,
                value => { Settings.Language.Value = (UiLanguage)value; Rebuild(); });
            Toggle(root, L("Collect diagnostics", "Собирать диагностику"), Settings.Diagnostics, L("Records aggregate timings and Railgunner counters.", "Собирает общее время работы и счётчики Рельсотронщицы."));
            // Plugin.LogReport runs first, then the confirmation message is shown.
            Button(root, L("Log diagnostic summary", "Записать сводку в журнал"), () => { Plugin.LogReport(); Message(L("Summary written to BepInEx/LogOutput.log.", "Сводка записана в BepInEx/LogOutput.log.")); });
        }

        /// <summary>
        /// Draws one profile's controls. Every callback goes through Edit, which writes to the
        /// global entry or the current override, never to the resolved copy passed in.
        /// </summary>
        private void Options(GameObject root, AimOptions options)
        {
            Toggle(root, L("Allow assist for this profile", "Разрешить помощь для этого профиля"), options.Enabled, value => Edit(item => item.Enabled = value));
            Number(root, L("Aim strength (%)", "Сила наведения (%)"), options.Strength, 0, 100, value => Edit(item => item.Strength = value), L("Zero stops correction entirely.", "Ноль полностью прекращает коррекцию."));
            Number(root, L("Smoothing (s)", "Плавность (с)"), options.Smoothing, .015f, 1.5f, value => Edit(item => item.Smoothing = value), L("Higher values respond more gradually.", "Большие значения делают коррекцию более плавной."));
            Number(root, L("FOV (full °)", "FOV (полный угол, °)"), options.Fov, .5f, 90, value => Edit(item => item.Fov = value), L("5° means 2.5° on either side of the crosshair.", "При 5° захват работает в пределах 2,5° по обе стороны прицела."));
            Number(root, L("Maximum distance (m)", "Максимальная дальность (м)"), options.Distance, 2, 400, value => Edit(item => item.Distance = value));
            Number(root, L("Maximum speed (°/s at 100%)", "Предел скорости (°/с при 100%)"), options.MaxSpeed, 1, 360, value => Edit(item => item.MaxSpeed = value));
            Number(root, L("Dead zone (°)", "Мёртвая зона (°)"), options.DeadZone, 0, 3, value => Edit(item => item.DeadZone = value));
            Number(root, L("Switch threshold (0–1)", "Порог смены цели (0–1)"), options.SwitchMargin, 0, 1, value => Edit(item => item.SwitchMargin = value));
            // Per-profile activation is offered only for survivor profiles; the global one is set
            // in the presets section.
            if (hero is not null) ActivationControl(root, L("Profile activation", "Активация в профиле"), options.Activation,
                value => Edit(item => item.Activation = value));
            // The indices map straight onto Priority, so the captions keep the enum's order.
            Select(root, L("Target priority", "Приоритет целей"), new[]
            {
                L("Crosshair", "У прицела"), L("Distance", "По дальности"), L("Elite", "Элита"), L("Boss", "Босс"), L("Lowest health", "Минимум здоровья")
            }, (int)options.Priority, value => Edit(item => item.Priority = (Priority)value));
            Select(root, L("Target point", "Точка наведения"), new[]
            {
                L("Body center", "Центр тела"), L("Nearest hurtbox", "Ближайшая зона попадания"), L("Actual weak point", "Игровое слабое место")
            }, (int)options.Point, value => Edit(item => item.Point = (TargetPoint)value));
            Toggle(root, L("Target lock", "Удержание цели"), options.Lock, value => Edit(item => item.Lock = value), L("Keeps a valid target while it stays in range and in the cone.", "Удерживает цель, пока она остаётся видимой в конусе и в пределах дальности."));
            Toggle(root, L("Allow switching while locked", "Переходить на более подходящие цели"), options.Switch, value => Edit(item => item.Switch = value), L("The switch threshold applies while the incumbent is valid.", "Порог действует, пока текущая цель подходит."));
            Toggle(root, L("Visibility check", "Проверка видимости"), options.Visibility, value => Edit(item => item.Visibility = value), L("Checks level geometry and intervening actors.", "Учитывает геометрию уровня и другие цели на линии."));
            Toggle(root, L("Projectile prediction", "Упреждение для снарядов"), options.Prediction, value => Edit(item => item.Prediction = value), L("Uses observed constant-speed shots.", "Использует подтверждённые в игре снаряды с постоянной скоростью."));
            Toggle(root, L("Assist while sprinting", "Помощь во время спринта"), options.WhileSprinting, value => Edit(item => item.WhileSprinting = value), L("Sprint itself follows vanilla input.", "Спринт управляется по штатным правилам."));
        }

        /// <summary>
        /// Translates the three built-in names only for display; the stored name stays as it is,
        /// and any other name is shown verbatim.
        /// </summary>
        string PresetName(AimPreset preset) => preset.Name switch
        {
            "Soft Assist" => L("Soft Assist", "Мягкая помощь"),
            "Balanced" => L("Balanced", "Сбалансированный"),
            "Strong Assist" => L("Strong Assist", "Сильная помощь"),
            _ => preset.Name
        };

        /// <summary>
        /// Shared by the global and per-profile selectors; the caller's change callback decides
        /// which preset field receives the Activation value.
        /// </summary>
        void ActivationControl(GameObject root, string caption, Activation selected, Action<Activation> change) =>
            Select(root, caption, new[] { L("Always", "Всегда"), L("Hold key", "Удерживать клавишу"), L("During attack", "При атаке") }, (int)selected,
                value => change((Activation)value),
                L("Always activates as you aim. During attack waits for a skill or an active Railgunner scope.", "«Всегда» работает при наведении. «При атаке» ждёт навык или активный снайперский прицел."));

        void Edit(Action<AimOptions> edit) => Save(store =>
        {
            // With no survivor chosen the edit goes to Global; otherwise it indexes Overrides by
            // the hero and slot key, which must already exist.
            var item = store.Current; edit(hero is null ? item.Global : item.Overrides[AimPreset.Key(hero, slot)]);
        });

        void Scope(Action<ScopeOptions> edit, bool refresh = false) => Save(store => edit(store.Current.Scope), refresh);

        /// <summary>
        /// Pass refresh = true when the change alters which controls appear or what they show;
        /// otherwise the page stays and only "Saved." is shown.
        /// </summary>
        void Save(Action<AimPresets> edit, bool refresh = false)
        {
            State.UpdateAim(edit);
            if (refresh) Rebuild();
            else Message(L("Saved.", "Сохранено."));
        }

        internal override void Tick()
        {
            // Time.unscaledTime ignores time scale, so the status keeps updating while the game is
            // paused.
            if (!Visible || Time.unscaledTime < nextStatus) return;
            nextStatus = Time.unscaledTime + .3f; ShowStatus();
        }

        void ShowStatus()
        {
            // Unity's bool check on status is false for a missing or destroyed label. An AimError
            // takes precedence over the normal status text.
            if (status) status.text = State.AimError ?? Plugin.Aim.StatusText(Plugin.Text, true);
            // The quick toggle flips the setting in play, so the open page follows it here.
            if (enable) enable.SetIsOnWithoutNotify(Settings.EnableAim.Value);
        }
    }
}
