/*
 * Shows a panel for one boat that lists its seated mounts and companions and the tamed animals
 * nearby, and lets the local player board, land, rescue and feed them, preview a group boarding,
 * open an animal's packs or the boat's trough. Tick drives it: it picks the boat (opened through
 * Open or the hotkey, or implicitly when the open inventory container sits under a Ship),
 * refreshes candidates once a second, and sends queued actions one at a time through Network.Send,
 * waiting for a Report carrying the same token. Render then builds the panel lazily through
 * EnsureView and rebuilds its rows only when a composed state key changes. All state is static and
 * shared, and Close resets it, destroys the panel and cached portraits and undoes the input block
 * that Open took.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Ellavex.Beastferry.Plugin;

namespace Ellavex.Beastferry
{
    internal static class PassengerPanel
    {
        /// <summary>
        /// Text of the status line, copied into statusLabel on every Render; set by a denied Open,
        /// by Report and by some buttons.
        /// </summary>
        internal static string Status = "";
        private static Ship ship;
        private static Ship bagBoat, dismissed;
        private static Character bagAnimal;
        /// <summary>
        /// explicitOpen keeps a boat shown regardless of the inventory; ownsInput records that this
        /// class called BlockInput(true), so ReleaseInput undoes only its own block, and only once.
        /// </summary>
        private static bool explicitOpen, ownsInput, preview;
        /// <summary>
        /// nextCandidates, nextSend and waitingUntil compare against realtimeSinceStartup, while
        /// nextView compares against unscaledTime; all are in seconds.
        /// </summary>
        private static float nextCandidates, nextSend, nextView = 0, waitingUntil;
        private static GameObject panel;
        private static RectTransform content;
        private static TMP_Text statusLabel;
        private static ScrollRect scroller;
        /// <summary>
        /// ZDOIDs the player ticked in the nearby list; they sort to the top of candidates and show
        /// a check mark.
        /// </summary>
        private static readonly HashSet<ZDOID> chosen = new HashSet<ZDOID>();
        private static Character[] candidates = Array.Empty<Character>();
        /// <summary>
        /// Pending actions, dequeued by Tick only while nothing is awaiting a reply.
        /// </summary>
        private static readonly Queue<(Character, ActionKind)> queue = new Queue<(Character, ActionKind)>();
        /// <summary>
        /// Outcome lines for queued actions; Render shows only the newest 20.
        /// </summary>
        private static readonly List<string> results = new List<string>();
        /// <summary>
        /// waiting is empty when idle, "sending" while Network.Send runs, otherwise the token
        /// returned by it; viewKey is the state key of the last rebuild, and emptying it forces the
        /// next one.
        /// </summary>
        private static string waiting = "", waitingName = "", viewKey = "";
        /// <summary>
        /// Portrait textures keyed by animal ZDOID, kept until Close destroys them.
        /// </summary>
        private static readonly Dictionary<ZDOID, Texture2D> portraits = new Dictionary<ZDOID, Texture2D>();
        private static InventoryGui viewInventory;

        /// <summary>
        /// Refuses without a boat, a local player or boat access, setting only Status; clearing
        /// dismissed lets a boat closed with × be shown again.
        /// </summary>
        internal static void Open(Ship target)
        {
            if (!target || !Player.m_localPlayer || !Integrations.BoatAccess(target, Player.m_localPlayer.GetPlayerID())) { Status = Text.Get("denied"); return; }
            dismissed = null;
            ship = target;
            explicitOpen = true;
            preview = false;
            GUIManager.BlockInput(true);
            ownsInput = true;
        }

        /// <summary>
        /// Any missing or dead local player, or Plugin.Ending, closes everything before other work.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || Plugin.Ending) { Close(); return; }
            // While packs opened from a portrait are showing, the container is closed through the
            // non-public InventoryGui.CloseContainer as soon as boat or animal access is lost or
            // the player is more than 10 units from the animal.
            if (bagAnimal)
            {
                if (!bagBoat || !Integrations.BoatAccess(bagBoat, player.GetPlayerID(), true) || !Integrations.AnimalAccess(bagAnimal, player.GetPlayerID()) || Vector3.Distance(player.transform.position, bagAnimal.transform.position) > 10)
                { if (InventoryGui.instance) AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(InventoryGui.instance, Array.Empty<object>()); bagAnimal = null; bagBoat = null; }
            }
            // In implicit mode the boat follows the inventory's open container; dismissed keeps a
            // boat closed with × hidden until the inventory closes or another container opens.
            if (!explicitOpen)
            {
                var container = InventoryGui.instance ? Native.Current(InventoryGui.instance) : null;
                var opened = container ? container.GetComponentInParent<Ship>() : null;
                if (!InventoryGui.IsVisible() || opened != dismissed) dismissed = null;
                ship = InventoryGui.IsVisible() && opened && opened != dismissed && Integrations.BoatAccess(opened, player.GetPlayerID()) ? opened : null;
                // The hotkey opens the boat under the cursor only when no inventory, text input,
                // focused chat, console or menu is up.
                KeyboardShortcut key = PanelKey.Value;
                if (key.MainKey != KeyCode.None && key.IsDown() && !InventoryGui.IsVisible() && !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible())
                { var hoverPiece = player.GetHoverObject(); var hovered = hoverPiece ? hoverPiece.GetComponentInParent<Ship>() : null; if (hovered) Open(hovered); }
            }
            // With no boat the panel is only hidden, so it can be shown again without rebuilding.
            if (!ship) { if (panel) panel.SetActive(false); return; }
            // Closes once access ends or the player strays past BoardRange + 10 from the deck,
            // e.g. 25 units with a range of 15.
            if (!Integrations.BoatAccess(ship, player.GetPlayerID()) || Deck.Distance(ship, player.transform.position) > BoardRange.Value + 10) { Close(); return; }
            // Escape closes only an explicitly opened panel; in implicit mode the inventory
            // decides.
            if (explicitOpen && ZInput.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            if (Time.realtimeSinceStartup >= nextCandidates)
            {
                nextCandidates = Time.realtimeSinceStartup + 1f;
                // Tamed, living, non-player characters not already aboard and within BoardRange of
                // both deck and player; ticked ones come first, then the nearest to the boat, with
                // the ZDOID string as a final tiebreak so rows keep a stable order.
                candidates = Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && c.IsTamed() && !c.IsDead() && !State.Aboard(c) && Deck.Distance(ship, c.transform.position) <= BoardRange.Value && Vector3.Distance(c.transform.position, player.transform.position) <= BoardRange.Value).OrderBy(c => chosen.Contains(c.GetZDOID()) ? 0 : 1).ThenBy(c => (c.transform.position - ship.transform.position).sqrMagnitude).ThenBy(c => c.GetZDOID().ToString()).ToArray();
            }
            // After 15 seconds without a Report the pending action is logged as timed out and the
            // rest of the queue is dropped.
            if (waiting.Length > 0 && Time.realtimeSinceStartup > waitingUntil) { results.Add(waitingName + ": " + Text.Get("timeout")); waiting = ""; queue.Clear(); }
            if (waiting.Length == 0 && queue.Count > 0 && Time.realtimeSinceStartup >= nextSend)
            { var item = queue.Dequeue(); if (item.Item1) { waitingName = item.Item1.GetHoverName(); waiting = "sending"; var token = Network.Send(ship, item.Item1, item.Item2); if (waiting == "sending") waiting = token; waitingUntil = Time.realtimeSinceStartup + 15; nextSend = Time.realtimeSinceStartup + 0.3f; } }
            Render();
        }

        /// <summary>
        /// Always updates Status and clears viewKey; a result line is logged only for the pending
        /// token, or while a send is still in flight.
        /// </summary>
        internal static void Report(string token, string result)
        {
            Status = Text.Get(result);
            if (token == waiting || waiting == "sending") { results.Add(waitingName + ": " + Status); waiting = ""; }
            viewKey = "";
        }

        /// <summary>
        /// Builds the panel once and returns false, so Render skips, when there is no inventory
        /// template, no parent canvas (default is Jotunn's CustomGUIFront) or no suitable
        /// background image.
        /// </summary>
        internal static bool EnsureView(InventoryGui template = null, Transform canvasParent = null)
        {
            if (panel) return true;
            var source = template ? template : InventoryGui.instance;
            Transform parent = canvasParent ? canvasParent : GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform : null;
            if (!source || !parent) return false;
            // The background comes from the largest sprite image over 100×100 inside the
            // inventory's container panel, so the panel matches the game's look.
            var sourceImage = source.m_container.GetComponentsInChildren<Image>(true).Where(i => i.sprite && i.rectTransform.rect.width > 100 && i.rectTransform.rect.height > 100).OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height).FirstOrDefault();
            if (!sourceImage) return false;
            viewInventory = source;
            panel = new GameObject("Beastferry passengers", typeof(RectTransform), typeof(Image));
            var rect = panel.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Anchored at 55% across and 94% up with a top-centre pivot, 450×660 before scaling.
            rect.anchorMin = rect.anchorMax = new Vector2(0.55f, 0.94f); rect.pivot = new Vector2(0.5f, 1); rect.anchoredPosition = Vector2.zero; rect.sizeDelta = new Vector2(450, 660);
            ApplyBackground(panel.GetComponent<Image>(), sourceImage);
            var title = Label(rect, "Beastferry · " + Text.T("Passagers", "Passengers"), 32);
            Place(title.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(18, -52), new Vector2(-54, -10));
            title.font = GUIManager.Instance.TMP_Norse;
            title.fontSize = 28;
            title.color = GUIManager.Instance.ValheimOrange;
            title.raycastTarget = true;
            title.gameObject.AddComponent<PanelDrag>().Window = rect;
            // dismissed is set before Close because Close nulls ship.
            Place(Button(rect, "×", () => { dismissed = ship; Close(); }).GetComponent<RectTransform>(), Vector2.one, Vector2.one, new Vector2(-46, -43), new Vector2(-12, -12));
            var scrollObject = new GameObject("Passenger scroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            var scrollRect = scrollObject.GetComponent<RectTransform>();
            scrollRect.SetParent(rect, false);
            // The list fills the area between 220 units above the bottom and 60 below the top; the
            // strip beneath holds the status line and the action buttons.
            Place(scrollRect, Vector2.zero, Vector2.one, new Vector2(16, 220), new Vector2(-16, -60));
            scrollObject.GetComponent<Image>().color = Color.clear;
            scroller = scrollObject.GetComponent<ScrollRect>();
            scroller.horizontal = false;
            scroller.vertical = true;
            scroller.viewport = scrollRect;
            scroller.movementType = ScrollRect.MovementType.Clamped;
            scroller.scrollSensitivity = 28f;
            // The list is top-anchored and grows to its rows' preferred height, so the ScrollRect
            // scrolls only when it overflows.
            var contentObject = new GameObject("Passenger list", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content = contentObject.GetComponent<RectTransform>();
            content.SetParent(scrollRect, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var layout = contentObject.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            contentObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroller.content = content;
            statusLabel = Label(rect, "", 48);
            statusLabel.fontSize = 16;
            Place(statusLabel.rectTransform, new Vector2(0, 0), new Vector2(1, 0), new Vector2(18, 166), new Vector2(-18, 218));
            Place(Button(rect, Text.T("Embarquer mes compagnons — aperçu", "Board my followers — preview"), () => { preview = true; results.Clear(); viewKey = ""; }).GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(1, 0), new Vector2(16, 126), new Vector2(-16, 162));
            // Queues Land for every seat in seat-index order; a seat whose animal is not loaded is
            // logged as missing at once instead of being queued.
            Place(Button(rect, Text.T("Débarquer tous les passagers", "Land all passengers"), () => { if (!ship || !Access()) return; results.Clear(); foreach (var entry in Seats().OrderBy(x => x.Key)) { var animal = Native.Animal(entry.Value); if (animal) queue.Enqueue((animal, ActionKind.Land)); else results.Add(entry.Value + ": " + Text.Get("missing")); } }).GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(1, 0), new Vector2(16, 86), new Vector2(-16, 122));
            // Releases input and leaves explicit mode so the trough's own interaction gets
            // control, after which Tick follows the inventory's open container.
            var troughButton = Button(rect, Text.T("Ouvrir la mangeoire", "Open feeding trough"), () => { if (!ship || !Access()) return; var trough = Food.Manger(ship); if (trough) { ReleaseInput(); explicitOpen = false; trough.Interact(Player.m_localPlayer, false, false); } else Status = Text.Get("missing"); });
            troughButton.SetActive(Manger.Value);
            Place(troughButton.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(0.58f, 0), new Vector2(16, 46), new Vector2(-3, 82));
            // The label of this visibility toggle is set on every Render from Food.Visible.
            var toggle = Button(rect, "", () => { if (ship) Food.Toggle(ship); });
            toggle.name = "Beastferry trough visibility";
            toggle.SetActive(Manger.Value);
            Place(toggle.GetComponent<RectTransform>(), new Vector2(0.58f, 0), new Vector2(1, 0), new Vector2(3, 46), new Vector2(-16, 82));
            var rescue = DangerButton(rect, Text.T("Secours : libérer l’animal proche", "Rescue nearest stuck animal"), Recovery.RequestNearest);
            rescue.name = "Beastferry rescue";
            Place(rescue.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(1, 0), new Vector2(16, 6), new Vector2(-16, 42));
            panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// Puts a dark opaque backing on the panel and a child copying the source sprite, slicing
        /// type and tint at full alpha; as first sibling it draws under everything else and ignores
        /// raycasts.
        /// </summary>
        internal static void ApplyBackground(Image image, Image source)
        {
            image.color = new Color(.16f, .13f, .10f, .98f);
            image.raycastTarget = true;
            var texture = new GameObject("Native inventory texture", typeof(RectTransform), typeof(Image));
            texture.transform.SetParent(image.transform, false);
            texture.transform.SetAsFirstSibling();
            Place(texture.GetComponent<RectTransform>(), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var copy = texture.GetComponent<Image>();
            copy.sprite = source.sprite; copy.type = source.type; copy.material = null;
            copy.color = new Color(source.color.r, source.color.g, source.color.b, 1); copy.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier; copy.raycastTarget = false;
        }
        /// <summary>
        /// Sets anchors plus pixel offsets from them; with anchors 0 and 1 the offsets inset the
        /// rect from its parent.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 min, Vector2 max, Vector2 lower, Vector2 upper) { rect.anchorMin = min; rect.anchorMax = max; rect.offsetMin = lower; rect.offsetMax = upper; }
        /// <summary>
        /// height becomes the LayoutElement's preferred height, which the parent's layout group
        /// uses for sizing.
        /// </summary>
        private static TMP_Text Label(Transform parent, string value, float height = 28, Color? color = null)
        {
            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            text.transform.SetParent(parent, false);
            TextMeshProUGUI label = text.GetComponent<TextMeshProUGUI>();
            label.font = GUIManager.Instance.TMP_AveriaSansLibre;
            label.fontSize = 18;
            label.color = color ?? new Color(0.92f, 0.89f, 0.81f);
            label.text = value;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.Normal;
            text.GetComponent<LayoutElement>().preferredHeight = height;
            return label;
        }
        /// <summary>
        /// Horizontal row whose children keep their preferred widths unless they set a flexible
        /// width.
        /// </summary>
        private static GameObject Row(Transform parent, float height = 34)
        {
            var row = new GameObject("Passenger row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 6;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            row.GetComponent<LayoutElement>().preferredHeight = height;
            return row;
        }
        /// <summary>
        /// flexibleWidth 1 makes buttons share a row equally; the legacy Text label is best-fit
        /// between 12 and 18. Every click also clears viewKey, so the next allowed Render rebuilds
        /// the rows.
        /// </summary>
        private static GameObject Button(Transform parent, string title, Action click, bool enabled = true)
        {
            var button = GUIManager.Instance.CreateButton(title, parent, Vector2.zero, Vector2.one, Vector2.zero, 0, 32);
            var element = button.AddComponent<LayoutElement>();
            element.flexibleWidth = 1;
            var inheritedLabel = button.GetComponentInChildren<UnityEngine.UI.Text>();
            if (inheritedLabel) { inheritedLabel.fontSize = 16; inheritedLabel.resizeTextForBestFit = true; inheritedLabel.resizeTextMinSize = 12; inheritedLabel.resizeTextMaxSize = 18; }
            var control = button.GetComponent<UnityEngine.UI.Button>();
            control.interactable = enabled;
            control.onClick.AddListener(() => { click(); viewKey = ""; });
            return button;
        }
        /// <summary>
        /// Colours both legacy and TextMeshPro labels red to mark actions such as rescue.
        /// </summary>
        private static GameObject DangerButton(Transform parent, string title, Action click, bool enabled = true)
        {
            var button = Button(parent, title, click, enabled);
            foreach (UnityEngine.UI.Text label in button.GetComponentsInChildren<UnityEngine.UI.Text>(true)) label.color = Color.red;
            foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true)) label.color = Color.red;
            return button;
        }
        /// <summary>
        /// Seat index to occupant ZDOID, read from the boat's ZDO; Render catches failures here.
        /// </summary>
        private static Dictionary<int, ZDOID> Seats() => State.Occupants(ship.GetComponent<ZNetView>().GetZDO());
        /// <summary>
        /// Uses the stricter BoatAccess form (third argument true) that action buttons require.
        /// </summary>
        private static bool Access() => ship && Player.m_localPlayer && Integrations.BoatAccess(ship, Player.m_localPlayer.GetPlayerID(), true);
        /// <summary>
        /// Sends straight away, bypassing the queue, so it is not tracked by waiting or the
        /// timeout.
        /// </summary>
        private static void Send(Character animal, ActionKind action) { if (ship && animal && Access()) Network.Send(ship, animal, action); }

        /// <summary>
        /// Layout and status run on every call; the row rebuild is throttled and skipped when
        /// nothing changed.
        /// </summary>
        private static void Render()
        {
            if (!EnsureView() || !ship) return;
            panel.SetActive(true);
            var rect = panel.GetComponent<RectTransform>();
            var parent = (RectTransform)rect.parent;
            // Scale is the smallest of UIscale, parent width / 1600 and parent height / 700, each
            // ratio floored at 0.5; a 1280×720 parent with UIscale 1 gives min(1, 0.8, 1.03) =
            // 0.8.
            float scale = Mathf.Min(UIscale.Value, Mathf.Max(.5f, parent.rect.width / 1600), Mathf.Max(.5f, parent.rect.height / 700));
            rect.localScale = Vector3.one * scale;
            PanelDrag.Apply(rect);
            var visibilityButton = panel.transform.Find("Beastferry trough visibility");
            if (visibilityButton)
            {
                var label = visibilityButton.GetComponentInChildren<UnityEngine.UI.Text>();
                if (label) label.text = Food.Visible(ship) ? Text.T("Masquer mangeoire", "Hide trough") : Text.T("Afficher mangeoire", "Show trough");
            }
            statusLabel.text = Status;
            // Rows are rebuilt at most every 0.3 s and never while the left mouse button is held,
            // so a button is not destroyed mid-click.
            if (Time.unscaledTime < nextView || Input.GetMouseButton(0)) return;
            nextView = Time.unscaledTime + .3f;
            BoatProfile profile = Native.BoatProfile(ship);
            if (profile == null) { statusLabel.text = Text.Get("profile"); return; }
            Dictionary<int, ZDOID> seats;
            try { seats = Seats(); }
            catch { statusLabel.text = Text.Get("invalid"); return; }
            // Key built from the boat, its seat string, preview flag, results, candidate picks and
            // follow state, and each occupant's health, cage state and birth flag; if none differ,
            // the existing rows stay.
            string key = ship.GetComponent<ZNetView>().GetZDO().m_uid + ":" + ship.GetComponent<ZNetView>().GetZDO().GetString(State.Seats) + ":" + preview + ":" + string.Join("|", results) + ":" + string.Join("|", candidates.Where(c => c).Select(c => c.GetZDOID() + ":" + chosen.Contains(c.GetZDOID()) + ":" + (Native.Follow(c) == Player.m_localPlayer.gameObject))) + ":" + string.Join("|", seats.Values.Select(id => { Character animal = Native.Animal(id); return id + ":" + (animal ? animal.GetHealth().ToString("0") + Transport.Bind(animal).CageVisible + animal.GetComponent<ZNetView>().GetZDO().GetBool(State.Birth) : ""); }));
            if (key == viewKey) return;
            viewKey = key;
            // Keeps the scroll position across the rebuild.
            float scrollTop = scroller.verticalNormalizedPosition;
            // Rows are deactivated first because Destroy only takes effect at the end of the
            // frame, and they would otherwise still take layout space.
            foreach (Transform child in content) { child.gameObject.SetActive(false); UnityEngine.Object.Destroy(child.gameObject); }
            bool allowed = Access();
            Group(Category.Mount, profile.mounts, seats, allowed);
            Group(Category.Companion, profile.companions, seats, allowed);
            Label(content, Text.T("Animaux proches", "Nearby animals"), 32, GUIManager.Instance.ValheimOrange);
            if (candidates.Length == 0) Label(content, Text.T("Approchez un animal apprivoisé du joueur et du bateau.", "Bring a tamed animal near the player and the boat."), 56);
            foreach (var animal in candidates) if (animal)
            {
                var row = Row(content, 62);
                bool picked = chosen.Contains(animal.GetZDOID());
                // Add returns false for an already ticked animal, which is then unticked instead.
                var pick = Button(row.transform, picked ? "✓" : "○", () => { if (!chosen.Add(animal.GetZDOID())) chosen.Remove(animal.GetZDOID()); }).GetComponent<LayoutElement>();
                pick.flexibleWidth = 0; pick.preferredWidth = 32;
                var label = Label(row.transform, animal.GetHoverName() + "\n" + (Native.Follow(animal) == Player.m_localPlayer.gameObject ? Text.Get("following") : Text.Get("staying")), 56);
                label.GetComponent<LayoutElement>().flexibleWidth = 3; label.fontSize = 16;
                Button(row.transform, Text.T("Embarquer", "Board"), () => Send(animal, ActionKind.Board), allowed);
            }
            if (preview) Preview(profile, seats);
            foreach (string result in results.Skip(Math.Max(0, results.Count - 20))) Label(content, result, 48);
            // Forces a layout pass so the content size is current before the saved normalized
            // position is restored.
            Canvas.ForceUpdateCanvases();
            scroller.verticalNormalizedPosition = scrollTop;
        }

        /// <summary>
        /// Lists the seats whose stored category matches, under a header such as "Mounts 1 / 2",
        /// with a portrait, name, sex, health and birth line and action buttons for each occupant.
        /// </summary>
        private static void Group(Category category, int capacity, Dictionary<int, ZDOID> seats, bool allowed)
        {
            var occupants = seats.Where(x => State.Read(ZDOMan.instance.GetZDO(x.Value))?.Category == category).ToArray();
            Label(content, Text.T(category == Category.Mount ? "Montures" : "Compagnons", category == Category.Mount ? "Mounts" : "Companions") + " " + occupants.Length + " / " + capacity, 32, GUIManager.Instance.ValheimOrange);
            foreach (var entry in occupants)
            {
                var animal = Native.Animal(entry.Value);
                if (!animal) { Label(content, Text.Get("missing"), 48); continue; }
                State.Read(animal.GetComponent<ZNetView>().GetZDO());
                var row = Row(content, 86);
                var texture = Portrait(animal);
                // Opening the packs remembers bagAnimal and bagBoat so Tick can close the
                // container later, and gives up input so the inventory can be used.
                var portraitButton = Button(row.transform, "", () => { if (!Access() || !Integrations.AnimalAccess(animal, Player.m_localPlayer.GetPlayerID())) return; if (Integrations.OpenPacks(animal)) { bagAnimal = animal; bagBoat = ship; ReleaseInput(); explicitOpen = false; } else Status = Text.Get("no_bags"); }, allowed);
                var layout = portraitButton.GetComponent<LayoutElement>(); layout.flexibleWidth = 0; layout.preferredWidth = 80;
                if (texture) { var image = new GameObject("Portrait", typeof(RectTransform), typeof(RawImage)); image.transform.SetParent(portraitButton.transform, false); Place(image.GetComponent<RectTransform>(), Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4)); image.GetComponent<RawImage>().texture = texture; image.GetComponent<RawImage>().raycastTarget = false; }
                string sex = Integrations.Sex(animal, out Color sexColor);
                Label(row.transform, animal.GetHoverName() + " " + sex + "\n" + string.Format("{0:0} / {1:0} HP", animal.GetHealth(), animal.GetMaxHealth()) + (animal.GetComponent<ZNetView>().GetZDO().GetBool(State.Birth) ? "\n" + Text.T("Naissance au débarquement", "Birth after landing") : ""), 80, sexColor).GetComponent<LayoutElement>().flexibleWidth = 1;
                var passenger = Transport.Bind(animal);
                var firstRow = Row(content);
                Button(firstRow.transform, Text.T("Débarquer", "Land"), () => Send(animal, ActionKind.Land), allowed);
                DangerButton(firstRow.transform, Text.T("Secours", "Rescue"), () => Send(animal, ActionKind.Rescue), allowed);
                // The cage toggle is local and stays enabled even without access.
                Button(firstRow.transform, passenger.CageVisible ? Text.T("Masquer la cage", "Hide cage") : Text.T("Afficher la cage", "Show cage"), () => passenger.ToggleCage());
                var secondRow = Row(content);
                // Feeding needs a Tameable with a non-empty diet, and both feed buttons are
                // disabled while Food.Busy reports the animal busy.
                bool feedable = animal.GetComponent<Tameable>() && Food.Diet(animal).Any();
                Button(secondRow.transform, Text.T("Nourrir (inventaire)", "Feed (inventory)"), () => Send(animal, ActionKind.Feed), allowed && feedable && !Food.Busy(animal));
                if (Manger.Value) Button(secondRow.transform, Text.T("Nourrir (mangeoire)", "Feed (trough)"), () => Send(animal, ActionKind.Manger), allowed && feedable && !Food.Busy(animal));
            }
        }

        /// <summary>
        /// Simulates boarding every candidate in order with local seat counts and a copy of the
        /// used seat indices, so each accepted animal uses up capacity for later ones; e.g. with 2
        /// mount slots and 1 taken, the first eligible mount passes and the next gets mount_full.
        /// </summary>
        private static void Preview(BoatProfile bp, Dictionary<int, ZDOID> seats)
        {
            var selected = new List<Character>();
            var used = seats.Keys.ToList();
            int mounts = seats.Count(x => State.Read(ZDOMan.instance.GetZDO(x.Value))?.Category == Category.Mount);
            // Every seat not read as Mount, including unreadable ones, counts toward companions.
            int companions = seats.Count - mounts;
            foreach (Character target in candidates) if (target)
            {
                string reason = ""; CreatureProfile profile = Native.CreatureProfile(target);
                if (Native.Follow(target) != Player.m_localPlayer.gameObject) reason = "staying"; else if (target.HaveRider()) reason = "rider"; else if (profile == null) reason = "profile";
                else if (profile.category == "Mount" && mounts >= bp.mounts) reason = "mount_full"; else if (profile.category == "Companion" && companions >= bp.companions) reason = "companion_full";
                else { int seat = TransportRules.FreeSlot(bp, (Category)Enum.Parse(typeof(Category), profile.category), used); reason = Transport.Candidate(ship, target, Player.m_localPlayer, seat); if (!reason.Any()) used.Add(seat); }
                if (reason.Any()) Label(content, target.GetHoverName() + ": " + Text.Get(reason), 48);
                else { selected.Add(target); if (profile.category == "Mount") mounts++; else companions++; Label(content, "✓ " + target.GetHoverName(), 28); }
            }
            // Confirm queues the animals accepted when the rows were built and is disabled while a
            // send is pending or queued.
            Button(content, Text.T("Confirmer la sélection", "Confirm selection"), () => { if (!Access()) return; preview = false; results.Clear(); foreach (Character target in selected) queue.Enqueue((target, ActionKind.Board)); }, Access() && waiting.Length == 0 && queue.Count == 0);
        }

        /// <summary>
        /// Returns the cached texture, or renders the animal once into a 96×96 texture; null when
        /// it has no enabled renderer.
        /// </summary>
        private static Texture2D Portrait(Character c)
        {
            if (portraits.TryGetValue(c.GetZDOID(), out var cached)) return cached;
            var renderers = c.GetComponentsInChildren<Renderer>().Where(x => x.enabled).ToArray();
            if (renderers.Length == 0) return null;
            // The framing box is the union of all enabled renderer bounds.
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            // Original layers are saved per object so the finally block can restore them.
            var layers = renderers.Select(r => (r.gameObject, r.gameObject.layer)).Distinct().ToArray();
            // The camera only sees layer 31, where the animal is moved for this one-off render.
            var cameraObject = new GameObject("Beastferry portrait camera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.orthographic = true;
            // Orthographic half-height of 0.8 times the bounds' extent length, at least 0.3.
            camera.orthographicSize = Mathf.Max(.3f, bounds.extents.magnitude * .8f);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            // int.MinValue has only bit 31 set.
            camera.cullingMask = int.MinValue;
            const int size = 96;
            var target = new RenderTexture(size, size, 16);
            var previous = RenderTexture.active;
            try
            {
                foreach (var layer in layers) layer.gameObject.layer = 31;
                // The camera sits three extent lengths from the centre on a forward, right and
                // slightly raised diagonal, giving a three-quarter front view.
                camera.transform.position = bounds.center + (c.transform.forward + c.transform.right * .6f + Vector3.up * .25f).normalized * bounds.extents.magnitude * 3;
                camera.transform.LookAt(bounds.center);
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels copies from the active render texture, so the target is made active
                // first.
                RenderTexture.active = target;
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                texture.Apply();
                portraits[c.GetZDOID()] = texture;
                return texture;
            }
            finally
            {
                // Restores layers on objects still alive, the previous active render texture, and
                // frees the camera and render target even when rendering throws.
                foreach (var layer in layers) if (layer.gameObject) layer.gameObject.layer = layer.layer;
                RenderTexture.active = previous;
                target.Release();
                UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(cameraObject);
            }
        }
        private static void ReleaseInput()
        {
            if (!ownsInput) return;
            GUIManager.BlockInput(false);
            ownsInput = false;
        }
        /// <summary>
        /// Clears selection, queue and pending state and destroys the panel, so the next Render
        /// rebuilds it through EnsureView; dismissed is kept.
        /// </summary>
        internal static void Close()
        {
            ship = null; explicitOpen = false; preview = false; queue.Clear(); waiting = ""; chosen.Clear(); candidates = Array.Empty<Character>(); ReleaseInput();
            if (panel) { UnityEngine.Object.Destroy(panel); panel = null; content = null; statusLabel = null; scroller = null; viewInventory = null; }
            viewKey = "";
            // Portrait textures are destroyed here, since the cache holds the only references.
            foreach (Texture2D texture in portraits.Values) UnityEngine.Object.Destroy(texture);
            portraits.Clear();
        }
    }
}
