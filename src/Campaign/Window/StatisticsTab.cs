using System;
using System.Collections.Generic;
using System.Globalization;
using Mafi;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace WorldGenPP.Campaign.Window
{
    /// <summary>
    /// STATISTICS tab — side-by-side product totals for the 2 campaign homes.
    /// Two columns (one per home) plus an icon + product name. Drag the row's
    /// grip handle to reorder; the order is shared across both homes
    /// (<see cref="CampaignSync.SetRowOrder"/>).
    /// </summary>
    public static class StatisticsTab
    {
        private static readonly Px OPTIONS_GAP = PxExtensions.pt(2);
        private static readonly Px ROW_GAP     = new Px(4f);
        private static readonly ColorRgba COLOR_NOTE   = new ColorRgba(255, 255, 255, 255);
        private static readonly ColorRgba COLOR_HOME   = new ColorRgba(255, 200, 80,  255);
        private static readonly ColorRgba COLOR_MUTED  = new ColorRgba(170, 180, 200, 255);
        private static readonly ColorRgba COLOR_WIN    = new ColorRgba(140, 220, 140, 255);
        private static readonly Px ICON_SIZE   = new Px(24f);
        private static readonly Px NAME_WIDTH  = new Px(280f);
        private static readonly Px QTY_WIDTH   = new Px(160f);
        private static readonly Px GRIP_WIDTH  = new Px(40f);

        // Minimum height for each product row so the grip handle at the
        // right edge always has a comfortable drag target, also on rows
        // with no product icon (empty Label placeholder).
        private const float ROW_MIN_HEIGHT_PX = 28f;

        private sealed class RowEntry
        {
            public string Id;
            public string LowerName;
            public Row Row;
        }

        private static List<RowEntry> s_entries;
        private static ScrollColumn s_scroll;

        public static void Build(Column body)
        {
            // Any failure while building the tab is logged and replaced with a short message, so
            // the surrounding window still opens.
            try { BuildInner(body); }
            catch (Exception ex)
            {
                Debug.Log("[WG++] StatisticsTab.Build EXCEPTION: " + ex.Message);
                body.Add(new Label(LocOf("Statistics tab failed (see Player.log)")));
            }
        }

        private static void BuildInner(Column body)
        {
            CampaignManager cm = CampaignManager.Current;
            if (cm == null || !cm.IsInCampaign)
            {
                body.Add(new Label(LocOf("Not in a Two Homes campaign.")).Color(COLOR_MUTED));
                return;
            }

            ProductsManager pm = cm.Products;
            if (pm == null)
            {
                body.Add(new Label(LocOf("ProductsManager not available.")).Color(COLOR_MUTED));
                return;
            }

            body.Add(new Title(LocOf("Resources stored at each home")));

            // Filter row
            Row filterRow = new Row(OPTIONS_GAP);
            filterRow.AlignItemsCenter();
            filterRow.Add(new Label(LocOf("Search")));
            TextField filterField = new TextField();
            filterField.Placeholder(LocOf("Filter by product name..."));
            filterField.MaxWidth(new Px(280f));
            filterRow.Add(filterField);
            body.Add(filterRow);

            // Table header. The current home is tagged "(active)" so the
            // user can tell at a glance which one is the running game.
            Row hdr = new Row(ROW_GAP);
            hdr.AlignItemsCenter();
            // Blank cell with the same width as the icon column, so the header lines up with the
            // rows below.
            Label hdrIcon = new Label(LocOf(""));
            hdrIcon.Width(ICON_SIZE);
            hdr.Add(hdrIcon);
            Label hdrName = new Label(LocOf("Product"));
            hdrName.Color(COLOR_NOTE);
            hdrName.Width(NAME_WIDTH);
            hdr.Add(hdrName);
            Label hdrAName = new Label(LocOf(cm.GameName + " (active)"));
            hdrAName.Color(COLOR_HOME);
            hdrAName.Width(QTY_WIDTH);
            hdr.Add(hdrAName);
            Label hdrBName = new Label(LocOf(cm.HasOtherHome ? cm.OtherHomeName : "(other home)"));
            hdrBName.Color(COLOR_HOME);
            hdrBName.Width(QTY_WIDTH);
            hdr.Add(hdrBName);
            Label hdrGrip = new Label(LocOf("")); // ≡ header has no icon; reserve width
            hdrGrip.Width(GRIP_WIDTH);
            hdr.Add(hdrGrip);
            body.Add(hdr);

            s_scroll = new ScrollColumn();
            body.Add(s_scroll);

            Dictionary<string, long> myTotals = ReadLocalTotals(pm);
            // The other home's figures are a snapshot read from its last save rather than live
            // values. Without a registered other home every product counts as 0 there.
            Dictionary<string, long> otherTotals = cm.HasOtherHome
                ? CampaignSync.GetResourceTotalsSnapshot(cm.ActiveCampaign, cm.OtherHomeName)
                : new Dictionary<string, long>();

            HashSet<string> ids = new HashSet<string>();
            foreach (string id in myTotals.Keys) ids.Add(id);
            foreach (string id in otherTotals.Keys) ids.Add(id);

            Dictionary<string, ProductStats> byId = new Dictionary<string, ProductStats>();
            foreach (ProductStats ps in pm.ProductStats)
            {
                string id = ps.Product.Id.Value;
                // Only products that at least one home has in stock are kept. The other home's IDs
                // still need a ProductStats entry from this game to be shown.
                if (ids.Contains(id)) byId[id] = ps;
            }

            // Build the row list: persisted order first, then any new
            // products that weren't in the persisted list. Within the
            // new-products tail we still sort alphabetically to keep it
            // deterministic.
            List<string> persistedOrder = CampaignSync.GetRowOrder(cm.ActiveCampaign);
            List<string> orderedIds = new List<string>();
            // Persisted IDs that are absent here are dropped from this view. Because PersistOrder
            // writes only the rows shown, saving after a drag also drops those IDs from the shared
            // order.
            foreach (string pid in persistedOrder)
            {
                if (byId.ContainsKey(pid)) orderedIds.Add(pid);
            }
            List<string> remaining = new List<string>(byId.Keys);
            // New products are ordered by translated name, falling back to the product ID when no
            // name is available, with case ignored. The sort runs over every product, and entries
            // already placed from the persisted order are skipped below.
            remaining.Sort((x, y) =>
                string.Compare(byId[x].Product.Strings.Name.TranslatedString ?? x,
                               byId[y].Product.Strings.Name.TranslatedString ?? y,
                               StringComparison.OrdinalIgnoreCase));
            foreach (string rid in remaining)
            {
                // List.Contains makes this step quadratic in the number of products; that cost is
                // acceptable at product-list sizes.
                if (!orderedIds.Contains(rid)) orderedIds.Add(rid);
            }

            s_entries = new List<RowEntry>();
            foreach (string pid in orderedIds)
            {
                ProductStats ps;
                if (!byId.TryGetValue(pid, out ps)) continue;

                long my    = myTotals.TryGetValue(pid, out long v) ? v : 0L;
                long other = otherTotals.TryGetValue(pid, out long w) ? w : 0L;
                // Products with no stock at either home get no row, so s_entries and the on-screen
                // rows hold exactly the same products in the same order.
                if (my == 0 && other == 0) continue;

                string name = ps.Product.Strings.Name.TranslatedString ?? pid;
                Row row = BuildRow(ps, name, my, other);
                s_scroll.Add(row);
                s_entries.Add(new RowEntry { Id = pid, LowerName = name.ToLowerInvariant(), Row = row });
            }

            filterField.OnValueChanged((string val) =>
            {
                // Matches against the lower-cased translated name, ignoring leading and trailing
                // whitespace. An empty or null filter shows every row.
                string lf = (val ?? "").Trim().ToLowerInvariant();
                foreach (RowEntry e in s_entries)
                {
                    e.Row.Visible(lf.Length == 0 || e.LowerName.Contains(lf));
                }
            }, false);

            string note = "Live: " + cm.GameName
                          + (cm.HasOtherHome
                               ? "  ·  " + cm.OtherHomeName + " values from last save"
                               : "  ·  Home 2 not registered yet")
                          + "  ·  Drag the ≡ handle to reorder. Order is shared across both homes.";
            body.Add(new Label(LocOf(note)).Color(COLOR_MUTED));
        }

        private static Row BuildRow(ProductStats ps, string name, long a, long b)
        {
            Row row = new Row(ROW_GAP);
            row.AlignItemsCenter();

            // Enlarge the row so the ≡ grip handle below has a fat drag
            // target (≈28px tall) even on rows that lack a real product
            // icon.
            row.RootElement.style.minHeight = ROW_MIN_HEIGHT_PX;
            // Adds 4px of spacing below each row, on top of the minimum row height.
            row.RootElement.style.marginBottom = 4f;

            // Icon
            try
            {
                string icon = ps.Product.Graphics?.IconPath;
                if (!string.IsNullOrEmpty(icon))
                {
                    Icon img = new Icon(icon);
                    img.Width(ICON_SIZE);
                    img.Height(ICON_SIZE);
                    row.Add(img);
                }
                else
                {
                    // When a product has no icon path, an empty label of icon width keeps the name
                    // and quantity columns aligned.
                    Label ico = new Label(LocOf(""));
                    ico.Width(ICON_SIZE);
                    row.Add(ico);
                }
            }
            catch
            {
                Label ico = new Label(LocOf(""));
                ico.Width(ICON_SIZE);
                row.Add(ico);
            }

            // Name
            Label nm = new Label(LocOf(name));
            nm.Color(COLOR_NOTE);
            nm.Width(NAME_WIDTH);
            row.Add(nm);

            // Quantities
            Label q1 = new Label(LocOf(FormatQty(a)));
            // Highlights only the strictly larger side, so equal amounts leave both columns muted.
            q1.Color(a > b ? COLOR_WIN : COLOR_MUTED);
            q1.Width(QTY_WIDTH);
            row.Add(q1);

            Label q2 = new Label(LocOf(FormatQty(b)));
            q2.Color(b > a ? COLOR_WIN : COLOR_MUTED);
            q2.Width(QTY_WIDTH);
            row.Add(q2);

            // Drag handle. We also attach a tooltip so the affordance is
            // discoverable for users unfamiliar with the icon.
            Label grip = new Label(LocOf("≡"));
            grip.Color(COLOR_MUTED);
            grip.Width(GRIP_WIDTH);
            grip.Tooltip(LocOf("Drag to reorder"));
            // The resulting order is persisted and shared with the other home.
            try { new RowDragManipulator(grip.RootElement); }
            catch (Exception ex) { Debug.Log("[WG++] RowDragManipulator ctor EXCEPTION: " + ex.Message); }
            row.Add(grip);

            return row;
        }

        // Find the index of the row containing <paramref name="grip"/> in
        // <see cref="s_entries"/>. Returns -1 when not found (e.g. the row
        // disappeared after a window rebuild).
        private static int FindRowIndex(VisualElement grip)
        {
            // Both this lookup and the drag handlers rely on the static s_entries, which holds the
            // rows of the most recent BuildInner call. After a rebuild, grips from older rows are
            // not found and return -1.
            if (s_entries == null) return -1;
            for (int i = 0; i < s_entries.Count; i++)
            {
                VisualElement rv = s_entries[i].Row.RootElement;
                // Contains is checked as well, so the match still works if the grip is nested
                // inside the row rather than being its root.
                if (rv == grip || rv.Contains(grip)) return i;
            }
            return -1;
        }

        // Map a window-space Y to the closest row index by midpoint.
        private static int FindIndexAtPointerY(float pointerY)
        {
            if (s_entries == null || s_scroll == null) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < s_entries.Count; i++)
            {
                Rect wb = s_entries[i].Row.RootElement.worldBound;
                float mid = wb.y + wb.height / 2f;
                float d   = Math.Abs(pointerY - mid);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        // Move a row from <paramref name="from"/> to <paramref name="to"/>,
        // both in <see cref="s_entries"/> and in the DOM child order.
        // A no-op when both indices are equal or either is out of range.
        private static void MoveEntry(int from, int to)
        {
            if (from == to || s_entries == null || s_scroll == null) return;
            if (from < 0 || from >= s_entries.Count) return;
            if (to < 0   || to   >= s_entries.Count) return;

            RowEntry e = s_entries[from];
            // Remove before insert, so `to` counts positions in the list without the moved row.
            // That matches the index the row should end up at, whichever direction it moves.
            s_entries.RemoveAt(from);
            s_entries.Insert(to, e);

            try
            {
                VisualElement parent = e.Row.RootElement.parent;
                if (parent != null)
                {
                    e.Row.RootElement.RemoveFromHierarchy();
                    // After RemoveFromHierarchy the parent has one child fewer. Moving to the last
                    // index therefore equals childCount and has to go through Add, because Insert
                    // would be out of range. This assumes the scroll content holds only these
                    // rows, in the same order as s_entries.
                    if (to >= parent.childCount)
                    {
                        parent.Add(e.Row.RootElement);
                    }
                    else
                    {
                        parent.Insert(to, e.Row.RootElement);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] MoveEntry EXCEPTION: " + ex.Message);
            }
        }

        // Translate the current s_entries (which may have been reordered by
        // drag) back into row IDs and write them through CampaignSync so
        // the new order shows on BOTH homes' Statistics tabs on the next
        // window open.
        private static void PersistOrder()
        {
            try
            {
                CampaignManager cm = CampaignManager.Current;
                if (cm == null || !cm.IsInCampaign || s_entries == null) return;

                List<string> ids = new List<string>(s_entries.Count);
                foreach (RowEntry e in s_entries) ids.Add(e.Id);

                CampaignSync.SetRowOrder(cm.ActiveCampaign, ids);
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] PersistOrder EXCEPTION: " + ex.Message);
            }
        }

        private static Dictionary<string, long> ReadLocalTotals(ProductsManager products)
        {
            Dictionary<string, long> d = new Dictionary<string, long>();
            try
            {
                foreach (ProductStats ps in products.ProductStats)
                {
                    long q = 0;
                    // Any conversion failure is treated as 0. Only positive quantities are stored,
                    // so a missing key means nothing is stored at this home.
                    try { q = Convert.ToInt64(ps.StoredAvailableQuantity.Value); }
                    catch { q = 0; }
                    if (q > 0) d[ps.Product.Id.Value] = q;
                }
            }
            catch (Exception ex) { Debug.Log("[WG++] ReadLocalTotals EXCEPTION: " + ex.Message); }
            return d;
        }

        private static string FormatQty(long n)
        {
            // Zero shows as a dash. Other amounts are printed with invariant thousands separators,
            // for example 1234567 becomes "1,234,567".
            if (n == 0) return "—";
            return n.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static LocStrFormatted LocOf(string text)
        {
            string translated = ModTranslation.Get(text);
            // The key comes from the translated text's hash, so equal strings share one key. It is
            // a hash, so it can differ between runs and is not used for anything that gets saved.
            return Mafi.Localization.LocalizationManager.CreateAlreadyLocalizedStr("WGP_S_" + translated.GetHashCode().ToString("X"), translated).AsFormatted;
        }

        // ---------------- drag/drop support ----------------

        // The per-row drag works directly on the ≡ grip Label captured at
        // row-build time; s_dragSource stores the current index of the
        // dragged row so mid-drag swaps know which row to move.
        private static int s_dragSource = -1;

        // Pointer manipulator on the grip handle. It always releases the
        // pointer state on capture-out (window closing, popup pre-empting,
        // etc.).
        private sealed class RowDragManipulator : PointerManipulator
        {
            private int m_activePointerId = -1;

            public RowDragManipulator(VisualElement el)
            {
                target = el;
            }

            protected override void RegisterCallbacksOnTarget()
            {
                target.RegisterCallback<PointerDownEvent>(OnPointerDown);
                target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
                target.RegisterCallback<PointerUpEvent>(OnPointerUp);
                target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
            }

            protected override void UnregisterCallbacksFromTarget()
            {
                target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
                target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
                target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
                target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
            }

            private void OnPointerDown(PointerDownEvent evt)
            {
                // Only the primary button (button 0) starts a drag.
                if (evt.button != 0) return;
                int idx = FindRowIndex(target);
                if (idx < 0) return;
                s_dragSource = idx;
                m_activePointerId = evt.pointerId;
                PointerCaptureHelper.CapturePointer(target, evt.pointerId);
                FadeRow(idx, 0.55f);
                // Stops the press from reaching parent elements such as the scroll view while a
                // drag starts.
                evt.StopPropagation();
            }

            private void OnPointerMove(PointerMoveEvent evt)
            {
                if (s_dragSource < 0) return;
                // Ignores other pointers and moves that no longer hold capture, so a second touch
                // or a lost capture cannot reorder rows.
                if (evt.pointerId != m_activePointerId) return;
                if (!PointerCaptureHelper.HasPointerCapture(target, evt.pointerId)) return;
                // Picks whichever row's vertical midpoint is nearest, so the row swaps as soon as
                // the pointer gets closer to a neighbour's centre. Both the pointer position and
                // worldBound are in panel space, so scrolling does not skew the match.
                int targetIdx = FindIndexAtPointerY(evt.position.y);
                if (targetIdx >= 0 && targetIdx != s_dragSource)
                {
                    MoveEntry(s_dragSource, targetIdx);
                    // Following the row keeps the next swap relative to its new position. Moving
                    // from 2 to 5 leaves the dragged row at index 5, so the next move starts from
                    // there and not from the row that shifted into slot 2.
                    s_dragSource = targetIdx;
                }
            }

            private void OnPointerUp(PointerUpEvent evt)
            {
                if (evt.pointerId != m_activePointerId) return;
                FadeRow(s_dragSource, 1f);
                // Read before s_dragSource is cleared below; it is -1 when the press never started
                // a drag, for example a grip whose row was not found.
                bool dropped = s_dragSource >= 0;
                // Capture is released before m_activePointerId and s_dragSource are reset, so the
                // capture-out handler still sees the drag as active when it runs during the
                // release.
                if (PointerCaptureHelper.HasPointerCapture(target, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
                }
                m_activePointerId = -1;
                s_dragSource = -1;
                if (dropped) PersistOrder();
            }

            // Belt-and-suspenders: any path that drops capture without
            // firing PointerUpEvent on the captured element (window
            // close, focus loss, etc.) reaches us here. Stops the
            // dragged row from staying faded.
            private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
            {
                // Reached when capture is lost with no PointerUp. The order so far is saved there
                // too, because MoveEntry has already moved the rows on screen.
                if (s_dragSource >= 0)
                {
                    FadeRow(s_dragSource, 1f);
                    PersistOrder();
                }
                m_activePointerId = -1;
                s_dragSource = -1;
            }

            private static void FadeRow(int idx, float opacity)
            {
                // Indices out of range are ignored, which covers -1 when no drag is active.
                if (s_entries == null || idx < 0 || idx >= s_entries.Count) return;
                try { s_entries[idx].Row.RootElement.style.opacity = opacity; }
                catch { /* ignore */ }
            }
        }
    }
}
