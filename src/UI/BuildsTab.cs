/*
 * Builds a settings tab for editing item builds. Each stored build has an unsaved working copy,
 * and the shared store changes only when Save, Create or Delete runs. Controls rebuilds the whole
 * tab from the current state on every Rebuild. The catalog list and the import preview sit in
 * their own containers, so they redraw in place without a full rebuild. Inputs change the draft
 * objects directly. RefreshCounts fills the progress labels registered by BuildRow, and Tick calls
 * it again whenever the tracker's revision number changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using UniverseLib.UI;
using AeroLTPlus.Core;
using AeroLTPlus.ItemTracker;
using Entry = AeroLTPlus.ItemTracker.Catalog.Entry;
#pragma warning disable CS0618

namespace AeroLTPlus.UI
{
    internal sealed class BuildsTab : MenuSection
    {
        internal override string Title => "Builds";
        private const int PageSize = 7;
        /// <summary>
        /// Holds working copies keyed by build id. They outlive each Rebuild, so unsaved edits
        /// survive when the tab is redrawn and when a different build is selected.
        /// </summary>
        private readonly Dictionary<string, BuildSpec> drafts = new Dictionary<string, BuildSpec>();
        /// <summary>
        /// Pairs each visible build row with its progress label. Controls clears the list and
        /// BuildRow refills it, so RefreshCounts only touches labels that currently exist.
        /// </summary>
        private readonly List<(BuildItem, Text)> progressLabels = new List<(BuildItem, Text)>();
        /// <summary>
        /// Holds per-item progress results that BuildProgress.Refresh fills. The keys are compared
        /// without regard to case.
        /// </summary>
        private readonly Dictionary<string, GoalProgress> progress = new Dictionary<string, GoalProgress>(StringComparer.OrdinalIgnoreCase);
        private string search = "";
        private string filePath = "";
        private string json = "";
        /// <summary>
        /// Id of the build being edited; null when the store has no builds.
        /// </summary>
        private string selected;
        /// <summary>
        /// Id of the build whose delete confirmation row is showing. Delete runs only while this
        /// still equals the selected id.
        /// </summary>
        private string confirmDelete;
        /// <summary>
        /// Build parsed from JSON and waiting for confirmation; null when there is nothing to
        /// import.
        /// </summary>
        private BuildSpec preview;
        private int itemPage;
        private int catalogPage;
        private ItemTier? tier;
        private ItemTag? tag;
        private GameObject catalogBox;
        private GameObject exchangeBox;
        private InputField jsonInput;
        private Text summary;
        /// <summary>
        /// Starts at -1 so that Tick refreshes once the tracker reports any other revision.
        /// </summary>
        private int seenRevision = -1;
        /// <summary>
        /// Is null when nothing is selected or the selected id has no working copy. Every edit goes
        /// to this object, not to the stored build.
        /// </summary>
        private BuildSpec Draft => selected != null && drafts.TryGetValue(selected, out BuildSpec value) ? value : null;

        internal BuildsTab(Plugin plugin) : base(plugin) { }

        /// <summary>
        /// Both of these are recreated below, so references left from the previous layout must not
        /// be updated by RefreshCounts.
        /// </summary>
        protected override void Controls(GameObject root)
        {
            progressLabels.Clear();
            summary = null;
            Toggle(root, L("Enable Build Planner", "Включить редактор сборок"), Settings.EnableBuilds.Value, value => { Settings.EnableBuilds.Value = value; Rebuild(); }, L("Keep build files and local progress available.", "Включает редактор и поддержку сохранённых сборок."));
            Toggle(root, L("Enable item tracking", "Отслеживать предметы"), Settings.EnableTracker, L("Compare your current inventory with the selected active build.", "Сверяет собственный инвентарь с активной сборкой."));
            // With builds disabled, only the two toggles are shown; the first one rebuilds the tab.
            if (!Settings.EnableBuilds.Value) return;
            if (Plugin.BuildEspReady) Toggle(root, L("Star priority items in Aerolt ESP", "Отмечать приоритетные предметы в ESP"), Settings.ShowBuildPriorities, L("Adds ★ to outstanding high-priority items in the active build.", "Ставит ★ у предметов высокого приоритета, пока они нужны активной сборке."));
            if (State.BuildsError != null) Label(root, State.BuildsError, height: 45);
            if (!Plugin.TrackerReady) Label(root, Plugin.Text.Block("hook"), height: 22);
            // Runs before the library list so that selected and its draft exist when the layout
            // reads Draft.
            EnsureSelected();
            Header(root, L("Library", "Сохранённые сборки"));
            var records = State.Builds.Builds;
            if (records.Count > 0)
            {
                // Marks the active build with a star. Names are listed in store order, so a select
                // index maps straight back to records[index].
                var names = records.Select(entry => (entry.Id == State.Builds.ActiveId ? "★ " : "") + entry.Build.Name).ToArray();
                // Switching builds resets the item page and drops any pending delete confirmation.
                Select(root, L("Selected build", "Выбранная сборка"), names, records.FindIndex(entry => entry.Id == selected), index => { selected = records[index].Id; itemPage = 0; confirmDelete = null; Rebuild(); });
            }
            var library = Row(root);
            Button(library, L("New", "Создать"), () => Run(() => Create(new BuildSpec { Name = L("New build", "Новая сборка") })));
            if (Draft != null)
            {
                Button(library, L("Copy build", "Копировать сборку"), () => Run(CopyDraft));
                // The first click only arms the confirmation; the actual delete happens through
                // the confirm row below.
                Button(library, L("Delete…", "Удалить…"), () => { confirmDelete = selected; Rebuild(); });
                if (confirmDelete == selected)
                {
                    var confirm = Row(root);
                    Button(confirm, L("Confirm deletion", "Подтвердить удаление"), () => Run(Delete));
                    Button(confirm, L("Cancel", "Отмена"), () => { confirmDelete = null; Rebuild(); });
                }
                Editor(root);
                Header(root, L("Item catalog", "Каталог предметов"));
                CatalogControls(root);
            }
            else Label(root, L("Create a build or paste JSON below.", "Создайте сборку или вставьте JSON ниже."), height: 28);
            Header(root, L("JSON exchange", "Обмен JSON"));
            Exchange(root);
            // Fills the progress labels straight away rather than waiting for the next tracker
            // change.
            RefreshCounts();
        }

        /// <summary>
        /// Chooses the build to edit: the current selection if it still exists, otherwise the
        /// active build, otherwise the first one. A draft copy is made only the first time, so any
        /// existing draft keeps its edits.
        /// </summary>
        private void EnsureSelected()
        {
            var records = State.Builds.Builds;
            var current = records.Find(entry => entry.Id == selected) ?? records.Find(entry => entry.Id == State.Builds.ActiveId) ?? records.FirstOrDefault();
            selected = current?.Id;
            if (current != null && !drafts.ContainsKey(current.Id)) drafts[current.Id] = current.Build.Copy();
        }

        private void Editor(GameObject root)
        {
            var build = Draft;
            Header(root, selected == State.Builds.ActiveId ? L("Active build", "Активная сборка") : L("Edit build", "Редактирование сборки"));
            Field(root, L("Name", "Название"), build.Name, 80, value => build.Name = value.Trim(), null, 29);
            var heroes = Plugin.Catalog.Survivors;
            var currentHero = Plugin.Catalog.FindSurvivor(build.Survivor);
            // Marks a survivor id that the catalog does not know. It is listed as an extra choice
            // so the select still shows the build's value.
            bool unknownHero = currentHero == null && !string.IsNullOrEmpty(build.Survivor);
            var heroNames = new List<string> { L("Any survivor", "Любой персонаж") };
            heroNames.AddRange(heroes.Select(person => person.Name(Plugin.Text)));
            if (unknownHero) heroNames.Add(build.Survivor + " · " + L("Unavailable", "Недоступен"));
            // Maps the build's survivor to a select index: 0 means any survivor, heroes follow
            // from 1, and an unknown id goes last. For example, a hero at heroes index 2 appears
            // at index 3.
            int heroIndex = currentHero == null ? unknownHero ? heroNames.Count - 1 : 0 : heroes.IndexOf(currentHero) + 1;
            // Picking the extra unavailable entry (value greater than heroes.Count) leaves
            // Survivor unchanged.
            Select(root, L("Survivor", "Персонаж"), heroNames.ToArray(), heroIndex, value => { if (value == 0) build.Survivor = null; else if (value <= heroes.Count) build.Survivor = heroes[value - 1].Id; });
            Field(root, L("Description", "Описание"), build.Description, 1200, value => build.Description = value, null, 61);
            var save = Row(root);
            Button(save, L("Save edits", "Сохранить правки"), () => Run(() => Save(false)));
            Button(save, L("Save and activate", "Сохранить и активировать"), () => Run(() => Save(true)));
            // Clearing ActiveId changes only the store; the draft is left as it is.
            if (selected == State.Builds.ActiveId) Button(save, L("Deactivate", "Деактивировать"), () => Run(() => { State.UpdateBuilds(store => store.ActiveId = null); Rebuild(); }));
            // RefreshCounts writes the finite goal summary into this label.
            summary = Label(root, height: 26);
            if (build.Items.Count == 0) return;
            // Counts pages by rounding up. For example, 15 items with PageSize 7 gives (15+6)/7 =
            // 3 pages, and itemPage is clamped to 0–2.
            int pages = (build.Items.Count + PageSize - 1) / PageSize;
            itemPage = Math.Clamp(itemPage, 0, pages - 1);
            if (pages > 1) Pager(root, itemPage, pages, page => { itemPage = page; Rebuild(); });
            // Items without an Order sort as 10000. Orders are limited to 9999, so unordered rows
            // always come after ordered ones.
            foreach (var item in build.Items.OrderBy(item => item.Order ?? 10000).Skip(itemPage * PageSize).Take(PageSize))
                BuildRow(root, build, item);
        }

        /// <summary>
        /// Renders one draft item with its goal, priority, order and alternatives inputs. Every
        /// input writes to the item object, and changes reach the store only through Save.
        /// </summary>
        private void BuildRow(GameObject root, BuildSpec build, BuildItem item)
        {
            var box = UIFactory.CreateVerticalGroup(root, "Build item", true, false, true, true, 3, new Vector4(6, 6, 6, 6), new Color(.115f, .15f, .18f));
            var entry = Plugin.Catalog.Find(item.Id);
            var head = Row(box);
            Icon(head, entry); Label(head, Describe(entry, item.Id), height: 34);
            // Removes the item from the draft only; nothing is stored until Save.
            Button(head, L("Remove", "Убрать"), () => { build.Items.Remove(item); Rebuild(); });
            var rules = Row(box);
            Field(rules, L("Goal", "Цель"), item.Target?.ToString() ?? "∞", 5, input =>
            {
                var trimmed = input.Trim();
                // "∞", "*" and an empty entry all mean no goal. Whole numbers from 1 to 9999 set a
                // goal; for example, "0" or "10000" is rejected by throwing.
                if (trimmed is "∞" or "*" or "")
                {
                    item.Target = null;
                }
                else if (int.TryParse(input, out var number) && number is >= 1 and <= 9999)
                {
                    item.Target = number;
                }
                else
                {
                    throw new InvalidDataException(L("Goal must be 1–9999 or ∞.", "Цель должна быть от 1 до 9999 или ∞."));
                }
                // Progress labels are recalculated because the goal decides what Remaining is.
                RefreshCounts();
            }, L("Enter ∞, *, or leave empty for unlimited.", "Введите ∞, * или оставьте поле пустым без лимита."), 29);
            // The select index is Weight minus one. Index 0 writes "low", index 2 writes "high",
            // and anything else writes "normal".
            Select(rules, "", new[] { L("Low", "Низкий"), L("Normal", "Обычный"), L("High", "Высокий") }, item.Weight - 1, value => item.Priority = value == 2 ? "high" : value == 0 ? "low" : "normal", L("ESP priority for sources of this item.", "Приоритет источников этого предмета в ESP."));
            Field(box, L("Acquisition order", "Порядок получения"), item.Order?.ToString() ?? "", 5, input =>
            {
                // A blank entry removes the order, so the row sorts after ordered rows.
                if (string.IsNullOrWhiteSpace(input))
                {
                    item.Order = null;
                }
                else if (int.TryParse(input, out var number) && number is >= 1 and <= 9999)
                {
                    item.Order = number;
                }
                else
                {
                    throw new InvalidDataException(L("Order must be 1–9999.", "Порядок должен быть от 1 до 9999."));
                }
            }, L("Optional. Lower numbers come first.", "Необязательно. Меньшие номера идут раньше."), 29);
            Field(box, L("Alternative IDs", "ID альтернатив"), item.Alternatives == null ? "" : string.Join(", ", item.Alternatives), 1300, value =>
            {
                // Splits on commas and newlines, trims each part and drops empty ones. For
                // example, "a, b,,\nc" becomes ["a","b","c"].
                var values = value.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(input => input.Trim()).Where(input => input.Length > 0).ToArray();
                if (values.Length > BuildSpec.MaxAlternatives) throw new InvalidDataException(L("At most eight alternatives.", "Не больше восьми альтернатив."));
                string[] original = item.Alternatives;
                // Sets the value first and then runs Validate on the whole build. If Validate
                // throws, the previous array is restored and the exception passed on, so a
                // rejected list never stays on the item.
                item.Alternatives = values.Length == 0 ? null : values;
                try { build.Validate(); }
                catch { item.Alternatives = original; throw; }
                RefreshCounts();
            }, L("Comma-separated internal IDs. Their stacks count toward this row.", "Внутренние ID через запятую. Их стаки засчитываются в цель строки."), 29);
            // The label is registered so RefreshCounts can fill it on this pass and on later
            // tracker changes.
            progressLabels.Add((item, Label(box, height: 24, color: new Color(.65f, .9f, .8f), size: 13)));
        }

        /// <summary>
        /// Builds the search and filter inputs. Each one resets catalogPage and calls
        /// CatalogResults, which redraws only the results container.
        /// </summary>
        private void CatalogControls(GameObject root)
        {
            Field(root, L("Search RU / EN / ID", "Поиск RU / EN / ID"), search, 100, value => { search = value.Trim(); catalogPage = 0; CatalogResults(); }, L("Press Enter to filter the list.", "Нажмите Enter, чтобы применить фильтр."), 29);
            // Offers only the tiers and tags that catalog items actually use. Select index 0 means
            // no filter, so index i maps to tiers[i-1] or tags[i-1].
            var tiers = Plugin.Catalog.Items.Select(entry => entry.Item.tier).Distinct().OrderBy(value => value).ToArray();
            Select(root, L("Rarity", "Редкость"), new[] { L("All tiers", "Все редкости") }.Concat(tiers.Select(TierName)).ToArray(), tier.HasValue ? Array.IndexOf(tiers, tier.Value) + 1 : 0, index => { tier = index > 0 ? tiers[index - 1] : null; catalogPage = 0; CatalogResults(); });
            var tags = Plugin.Catalog.Items.SelectMany(entry => entry.Item.tags ?? Array.Empty<ItemTag>()).Distinct().OrderBy(value => value).ToArray();
            Select(root, L("Purpose", "Назначение"), new[] { L("All tags", "Все категории") }.Concat(tags.Select(TagName)).ToArray(), tag.HasValue ? Array.IndexOf(tags, tag.Value) + 1 : 0, index => { tag = index > 0 ? tags[index - 1] : null; catalogPage = 0; CatalogResults(); });
            catalogBox = UIFactory.CreateVerticalGroup(root, "Results", true, false, true, true, 4);
            CatalogResults();
        }
        /// <summary>
        /// Redraws the filtered catalog page. It returns early when the results container no longer
        /// exists, for example when no draft was shown.
        /// </summary>
        private void CatalogResults()
        {
            if (!catalogBox) return;
            Clear(catalogBox);
            // Every filter must pass. Search matches the id, the English name or the Russian name
            // without regard to case, and results are sorted by their displayed name.
            var matches = Plugin.Catalog.Items.Where(entry =>
                (!tier.HasValue || entry.Item.tier == tier.Value) &&
                (!tag.HasValue || entry.Item.tags != null && entry.Item.ContainsTag(tag.Value)) &&
                (search.Length == 0 || entry.Id.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 entry.English.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 entry.Russian.Contains(search, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(item => item.Name(Plugin.Text), StringComparer.CurrentCultureIgnoreCase).ToArray();
            if (matches.Length == 0) { Label(catalogBox, L("No matching items.", "Подходящих предметов нет."), height: 22); return; }
            int pages = (matches.Length + PageSize - 1) / PageSize;
            catalogPage = Math.Clamp(catalogPage, 0, pages - 1);
            // Pages here redraw only the results, not the whole tab.
            Pager(catalogBox, catalogPage, pages, page => { catalogPage = page; CatalogResults(); });
            var build = Draft;
            foreach (var entry in matches.Skip(catalogPage * PageSize).Take(PageSize))
            {
                var row = Row(catalogBox);
                Icon(row, entry); Label(row, Describe(entry, entry.Id), height: 34);
                // An item counts as already in the build when it is some row's id or one of that
                // row's alternatives. Its add button is then disabled.
                bool included = build.Items.Any(item => string.Equals(item.Id, entry.Id, StringComparison.OrdinalIgnoreCase) || item.Alternatives != null && item.Alternatives.Contains(entry.Id, StringComparer.OrdinalIgnoreCase));
                var add = Button(row, included ? L("In build", "В сборке") : L("Add", "Добавить"), () => Run(Add));
                add.interactable = !included;
                void Add()
                {
                    // Caps the draft at BuildSpec.MaxRows rows.
                    if (build.Items.Count >= BuildSpec.MaxRows) throw new InvalidOperationException(L("Build item limit reached.", "Достигнут предел строк в сборке."));
                    build.Items.Add(new BuildItem { Id = entry.Id });
                    // Jumps to the page holding the new last row. For example, adding the 8th item
                    // gives (8-1)/7 = page 1.
                    itemPage = (build.Items.Count - 1) / PageSize;
                    Rebuild(); Message(L("Added. Save edits to keep the change.", "Добавлено. Сохраните правки."));
                }
            }
        }
        /// <summary>
        /// Shows previous and next buttons, each disabled at its end, and passes the target page
        /// index to navigate.
        /// </summary>
        private void Pager(GameObject root, int current, int pages, Action<int> navigate)
        {
            var row = Row(root);
            Button(row, L("Previous", "Назад"), () => navigate(current - 1)).interactable = current > 0;
            Label(row, $"{current + 1} / {pages}", height: 22);
            Button(row, L("Next", "Далее"), () => navigate(current + 1)).interactable = current + 1 < pages;
        }
        /// <summary>
        /// Builds text such as "Name · id · tier", with the expansion and an inactive-DLC note
        /// added when they apply. An item missing from the catalog shows only its id and an
        /// unknown-item note.
        /// </summary>
        private string Describe(Entry entry, string id)
        {
            if (entry == null) return id + " · " + L("Unknown item", "Неизвестный предмет");
            string expansion = entry.Item.requiredExpansion ? " · " + Plugin.Text.Token(entry.Item.requiredExpansion.nameToken, entry.Dlc) : "";
            string disabled = entry.DlcDisabled ? " · " + L("DLC inactive", "DLC выключено в забеге") : "";
            return entry.Name(Plugin.Text) + " · " + id + " · " + TierName(entry.Item.tier) + expansion + disabled;
        }
        private void Icon(GameObject parent, Entry entry)
        {
            var holder = UIFactory.CreateUIObject("Item icon", parent);
            UIFactory.SetLayoutElement(holder, 31, 31, 0, null, 31, 31);
            var image = holder.AddComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.sprite = Plugin.Catalog.Icon(entry, image);
            // Unity's conversion of an object to bool hides the image when no sprite came back.
            image.enabled = image.sprite;
        }
        private string TierName(ItemTier rarity) => rarity switch
        {
            ItemTier.Tier1 => L("Common", "Обычный"),
            ItemTier.Tier2 => L("Uncommon", "Необычный"),
            ItemTier.Tier3 => L("Legendary", "Легендарный"),
            ItemTier.Lunar => L("Lunar", "Лунный"),
            ItemTier.Boss => L("Boss", "Босс"),
            ItemTier.VoidTier1 => L("Void common", "Обычный из пустоты"),
            ItemTier.VoidTier2 => L("Void uncommon", "Необычный из пустоты"),
            ItemTier.VoidTier3 => L("Void legendary", "Легендарный из пустоты"),
            ItemTier.VoidBoss => L("Void boss", "Босс пустоты"),
            _ => ItemTierCatalog.GetItemTierDef(rarity)?.name ?? rarity.ToString()
        };
        private string TagName(ItemTag purpose) => purpose switch
        {
            ItemTag.Damage => L("Damage", "Урон"),
            ItemTag.Healing => L("Healing", "Лечение"),
            ItemTag.Utility => L("Utility", "Поддержка"),
            ItemTag.AIBlacklist => L("Player-focused", "Для игрока"),
            ItemTag.OnKillEffect => L("On kill", "При убийстве"),
            ItemTag.EquipmentRelated => L("Equipment", "Снаряжение"),
            ItemTag.SprintRelated => L("Sprint", "Спринт"),
            ItemTag.InteractableRelated => L("Interactables", "Объекты"),
            _ => purpose.ToString()
        };
        /// <summary>
        /// Builds the JSON exchange area. Each import path goes through Preview, so nothing is
        /// stored until the preview's import button is pressed.
        /// </summary>
        private void Exchange(GameObject root)
        {
            jsonInput = Field(root, "", json, JsonFiles.ExchangeLimit, null, L("Paste a single build document here.", "Вставьте сюда один JSON-документ сборки."), 128);
            // Keeps the json field current as the user types. SetJson changes the text without
            // firing this listener.
            jsonInput.onValueChanged.AddListener(value => json = value);
            var row = Row(root);
            Button(row, L("Import JSON", "Импорт JSON"), () => Run(() => Preview(json)));
            Button(row, L("Paste JSON", "Вставить JSON"), () => Run(() => Preview(GUIUtility.systemCopyBuffer)));
            if (Draft != null)
            {
                Button(row, L("Export JSON", "Экспорт JSON"), () => Run(() => SetJson(Draft.Export())));
                Button(row, L("Copy JSON", "Копировать JSON"), () => Run(() => { SetJson(Draft.Export()); GUIUtility.systemCopyBuffer = json; Message(L("JSON copied.", "JSON скопирован.")); }));
            }
            Field(root, L("JSON file path", "Путь к файлу JSON"), filePath, 1024, value => filePath = value.Trim(), L("Relative names use the mod's transfers folder. You can also paste an absolute path.", "Относительный путь использует папку transfers. Можно указать полный путь."), 29);
            var files = Row(root);
            // The file read is limited to the same ExchangeLimit size as the text field.
            Button(files, L("Import from File", "Импорт из файла"), () => Run(() => Preview(JsonFiles.Read(TransferPath("build.json"), JsonFiles.ExchangeLimit))));
            if (Draft != null) Button(files, L("Export to File", "Экспорт в файл"), () => Run(() => WriteTransfer(TransferPath("build.json"), Draft.Export())));
            Button(files, L("Export item catalog", "Экспорт каталога"), () => Run(() => WriteTransfer(TransferPath("catalog.json"), Plugin.Catalog.Export())));
            exchangeBox = UIFactory.CreateVerticalGroup(root, "Import preview", true, false, true, true, 4);
            RenderPreview();
        }
        /// <summary>
        /// Clears the old preview first, so a failed parse leaves none on screen. A parse error is
        /// rethrown with its base message added. Only a successful parse copies the source into the
        /// text box.
        /// </summary>
        private void Preview(string source)
        {
            preview = null; RenderPreview();
            try { preview = BuildSpec.Parse(source); }
            catch (Exception error) { throw new InvalidDataException(L("Invalid build JSON. ", "Ошибка в JSON сборки. ") + error.GetBaseException().Message); }
            SetJson(source); RenderPreview(); Message(L("Review the pending import below.", "Проверьте предпросмотр импорта ниже."));
        }
        private void SetJson(string value) { json = value; jsonInput.SetTextWithoutNotify(value); }
        /// <summary>
        /// Uses filePath, or the default name when it is blank. It must end in .json in any case.
        /// Relative names go under DataDir/transfers, so "my.json" becomes
        /// DataDir/transfers/my.json, and "build.txt" is rejected.
        /// </summary>
        private string TransferPath(string filename)
        {
            string path = string.IsNullOrWhiteSpace(filePath) ? filename : filePath;
            if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(L("Select a .json file.", "Укажите файл .json."));
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(Settings.DataDir, "transfers", path));
        }
        private void WriteTransfer(string path, string value)
        {
            // Refuses to write when the target already exists.
            if (File.Exists(path)) throw new IOException(L("That file exists. Choose a new name.", "Такой файл уже существует. Выберите другое имя."));
            JsonFiles.Write(path, value, false); Message(L("Export saved to ", "Экспорт сохранён в ") + path);
        }
        /// <summary>
        /// Redraws only the preview container. It shows the name, survivor, item count and up to
        /// six rows, then lists at most ten unknown ids and ten ids whose DLC is inactive.
        /// </summary>
        private void RenderPreview()
        {
            if (!exchangeBox) return;
            Clear(exchangeBox);
            if (preview == null) return;
            Header(exchangeBox, L("Import preview", "Предпросмотр импорта"));
            Label(exchangeBox, $"{preview.Name} · {preview.Survivor ?? L("Any survivor", "Любой персонаж")} · {preview.Items.Count}", height: 29);
            if (!string.IsNullOrWhiteSpace(preview.Description)) Label(exchangeBox, preview.Description, height: 52);
            // Checks each row's id together with its alternatives.
            var ids = preview.Items.SelectMany(item => new[] { item.Id }.Concat(item.Alternatives ?? Array.Empty<string>())).ToArray();
            var unknown = ids.Where(id => Plugin.Catalog.Find(id) == null).ToArray();
            var expansionDisabled = ids.Where(id => Plugin.Catalog.Find(id)?.DlcDisabled == true).ToArray();
            if (unknown.Length > 0) Label(exchangeBox, L($"Unknown IDs retained ({unknown.Length}): ", $"Неизвестные ID сохранятся ({unknown.Length}): ") + string.Join(", ", unknown.Take(10)), height: 50);
            if (expansionDisabled.Length > 0) Label(exchangeBox, L($"DLC inactive ({expansionDisabled.Length}): ", $"DLC выключено ({expansionDisabled.Length}): ") + string.Join(", ", expansionDisabled.Take(10)), height: 50);
            if (preview.Survivor != null && Plugin.Catalog.FindSurvivor(preview.Survivor) == null) Label(exchangeBox, L("The survivor ID is unavailable in this catalog.", "ID персонажа недоступен в этом каталоге."), height: 22);
            foreach (var item in preview.Items.Take(6))
                Label(exchangeBox, $"{item.Id} × {item.Target?.ToString() ?? "∞"} · {item.Priority}", height: 22);
            var row = Row(exchangeBox);
            // Stores a copy of the previewed build through Create and then clears the preview.
            Button(row, L("Import and activate", "Импортировать и активировать"), () => Run(() => { Create(preview); preview = null; RenderPreview(); Message(L("Build imported and activated.", "Сборка импортирована и активирована.")); }));
            Button(row, L("Cancel", "Отмена"), () => { preview = null; RenderPreview(); });
        }
        /// <summary>
        /// Adds a copy of the build so the caller's object stays separate from the store. newId is
        /// read after UpdateBuilds returns, so it stays null unless the callback has already run.
        /// </summary>
        private void Create(BuildSpec build)
        {
            string newId = null;
            State.UpdateBuilds(store => newId = store.Add(build.Copy(), true).Id);
            selected = newId; itemPage = 0; Rebuild();
        }
        private void CopyDraft()
        {
            var copy = Draft.Copy();
            // Cuts the name to 70 characters before adding the suffix. For example, a 75-character
            // name keeps its first 70.
            copy.Name = (copy.Name.Length > 70 ? copy.Name.Substring(0, 70) : copy.Name) + L(" copy", " копия");
            Create(copy);
        }
        private void Delete()
        {
            // Runs only while the pending confirmation is still for the selected build.
            if (confirmDelete == null || confirmDelete != selected) return;
            string id = selected;
            // Also clears ActiveId when the deleted build was the active one.
            State.UpdateBuilds(store => { store.Builds.RemoveAll(entry => entry.Id == id); if (store.ActiveId == id) store.ActiveId = null; });
            // Clearing selected makes the next Rebuild pick the active or first build through
            // EnsureSelected.
            drafts.Remove(id); selected = confirmDelete = null; itemPage = 0; Rebuild(); Message(L("Build deleted.", "Сборка удалена."));
        }
        private void Save(bool activate)
        {
            // Stores a copy, so later draft edits do not change the saved build until Save runs
            // again.
            var current = Draft.Copy();
            State.UpdateBuilds(store => { store.Builds.Find(value => value.Id == selected).Build = current; if (activate) store.ActiveId = selected; });
            Rebuild(); Message(activate ? L("Saved and activated.", "Сохранено и активировано.") : L("Saved.", "Сохранено."));
        }
        /// <summary>
        /// Recalculates progress for the draft's items against the tracker's counts and writes the
        /// summary and row labels. It does nothing when no summary label exists or there is no
        /// draft.
        /// </summary>
        private void RefreshCounts()
        {
            if (!summary || Draft == null) return;
            // Records the revision before the work, so Tick does not call this again until the
            // tracker changes.
            seenRevision = Plugin.Tracker.Revision;
            var build = Draft;
            if (!Plugin.Tracker.HasInventory)
            {
                summary.text = L("Inventory unavailable in this view.", "Инвентарь сейчас недоступен.");
                foreach (var entry in progressLabels) entry.Item2.text = "—";
                return;
            }
            BuildProgress.Refresh(build, Plugin.Tracker.Count, progress);
            int total = 0, complete = 0;
            // Only items with a goal are counted. An item is complete when its Remaining is 0; for
            // example, goals of 3 and 5 with 3 owned of the first give 1/2.
            foreach (var item in build.Items) if (item.Target.HasValue) { total++; if (progress[item.Id].Remaining == 0) complete++; }
            summary.text = L($"Finite goals completed: {complete}/{total}", $"Целей с заданным количеством выполнено: {complete}/{total}");
            foreach (var entry in progressLabels)
            {
                var item = entry.Item1; var status = progress[item.Id];
                // Remaining 0 reads as complete, a number reads as still needed, and null means no
                // limit.
                string text = status.Remaining == 0 ? L("Complete", "Выполнено") : status.Remaining.HasValue ? L($"Need {status.Remaining}", $"Нужно ещё {status.Remaining}") : L("Unlimited", "Без лимита");
                entry.Item2.text = $"{status.Owned} / {item.Target?.ToString() ?? "∞"} · {text}";
            }
        }
        /// <summary>
        /// Refreshes only while the tab is visible and the tracker revision has moved since the
        /// last refresh.
        /// </summary>
        internal override void Tick() { if (Visible && seenRevision != Plugin.Tracker.Revision) RefreshCounts(); }
    }
}
