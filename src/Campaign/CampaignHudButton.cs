/*
 * Adds a button to the game's HUD calendar controls while a campaign is active, uses it to open
 * and close a campaign window, and runs the campaign trade timer. CreateAndAttach builds a
 * persistent GameObject carrying this component, hands it the HUD controller, UI root and escape
 * manager, and starts a coroutine. After a delay, the coroutine reads the HUD's private calendar
 * controls by reflection and inserts the button into their busiest row. A click toggles the
 * window. Opening registers this object as the root escape handler, and each way of closing clears
 * that registration and the open flag. Separately, Update calls the trade timer every five seconds
 * of unscaled time.
 */
using System;
using System.Collections;
using System.Reflection;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using WorldGenPP.Campaign.Window;

namespace WorldGenPP.Campaign
{
    public sealed class CampaignHudButton : MonoBehaviour, IRootEscapeHandler
    {
        /// <summary>
        /// Handle to the single live instance, so a new CreateAndAttach call destroys the previous
        /// object rather than adding a second one.
        /// </summary>
        private static GameObject s_currentGo;
        private HudController m_hudController;
        private UiRoot m_uiRoot;
        private IRootEscapeManager m_escapeManager;
        /// <summary>
        /// Set only after the button is inserted, and checked after the delay.
        /// </summary>
        private bool m_added;
        private TwoHomesWindow m_window;
        private bool m_windowOpen;
        /// <summary>
        /// Tracks whether this object holds the escape registration, so ClearRootEscapeHandler is
        /// called at most once per registration.
        /// </summary>
        private bool m_escRegistered;
        /// <summary>
        /// Frame in which the window was last opened. OnEscape ignores an Escape in that same
        /// frame.
        /// </summary>
        private int m_openFrame = 0;
        /// <summary>
        /// Unscaled seconds since the last trade timer check. It is reset to zero when it reaches
        /// five.
        /// </summary>
        private float m_tradeTimerSecondsAccum = 0f;

        // Factory: create our own MonoBehaviour GameObject and wait for HUD.
        public static void CreateAndAttach(HudController hudController, UiRoot uiRoot, IRootEscapeManager escapeManager)
        {
            try
            {
                // With no HUD controller, nothing is created and no coroutine runs.
                if (hudController == null) return;
                if (s_currentGo != null)
                {
                    UnityEngine.Object.Destroy(s_currentGo);
                    s_currentGo = null;
                }
                var go = new GameObject("WGPP_CampaignHudButton");
                // The object survives scene loads, which is why the static handle is needed to
                // dispose of it later.
                UnityEngine.Object.DontDestroyOnLoad(go);
                var comp = go.AddComponent<CampaignHudButton>();
                comp.m_hudController = hudController;
                comp.m_uiRoot        = uiRoot;
                comp.m_escapeManager = escapeManager;
                s_currentGo = go;
                comp.StartCoroutine(comp.AddHudButtonDeferred());
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] CampaignHudButton.CreateAndAttach EXCEPTION: " + e.Message);
            }
        }

        private IEnumerator AddHudButtonDeferred()
        {
            // WaitForSeconds counts scaled time. The m_added check that follows prevents a second
            // insert.
            yield return new WaitForSeconds(2.5f);
            if (m_added) yield break;

            var mgr = CampaignManager.Current;
            if (mgr == null || !mgr.IsInCampaign) yield break;

            UiComponent controls = null;
            try
            {
                // Reads a private instance field. If the field is missing or is not a UiComponent,
                // the coroutine ends without a button.
                var field = typeof(HudController).GetField("m_calendarControls",
                                BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null) yield break;
                controls = field.GetValue(m_hudController) as UiComponent;
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] HUD reflect EXCEPTION: " + e.Message);
                yield break;
            }

            if (controls == null) yield break;

            UiComponent bestRow = null;
            int bestCount = 0;
            // Depth-first search from the controls themselves for the node with the most direct
            // children.
            FindNodeWithMostChildren(controls, ref bestRow, ref bestCount, 0);
            // A row needs at least three children. For example, a node with four icons qualifies
            // and one with two does not.
            if (bestRow == null || bestCount < 3) yield break;

            try
            {
                var btn = new ButtonIconGlow(
                    "Assets/Base/Terrain/Surfaces/Decals/Alphabet/H.png",
                    OnClick);
                // Inserts before the last child. For example, with five children the index is 4,
                // so the new button becomes fifth and the old last child moves to sixth.
                int insertIdx = bestRow.ChildrenCount - 1;
                if (insertIdx < 0) insertIdx = 0;
                bestRow.InsertAt(insertIdx, btn, appendWhenUsedSize: false);
                m_added = true;
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] HUD button insert EXCEPTION: " + e.Message);
            }
        }

        /// <summary>
        /// Unscaled time keeps the timer running while the game is paused. Because the accumulator
        /// is reset to zero, any overshoot is dropped: going from 4.98 to 5.03 fires, and the next
        /// check comes a full five seconds later. Outside a campaign the timer still resets but
        /// fires nothing.
        /// </summary>
        void Update()
        {
            try
            {
                m_tradeTimerSecondsAccum += Time.unscaledDeltaTime;
                if (m_tradeTimerSecondsAccum < 5f) return;
                m_tradeTimerSecondsAccum = 0f;
                var mgr = CampaignManager.Current;
                if (mgr == null || !mgr.IsInCampaign) return;
                CampaignTrade.MaybeFireTimer(mgr);
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] CampaignHudButton.Update EXCEPTION: " + e.Message);
            }
        }

        private void OnClick()
        {
            try
            {
                var mgr = CampaignManager.Current;
                if (mgr == null || !mgr.IsInCampaign)
                {
                    Debug.Log("[WG++] HUD click: no active campaign");
                    return;
                }
                if (m_uiRoot == null)
                {
                    Debug.Log("[WG++] HUD click: UiRoot not available");
                    return;
                }
                ToggleWindow();
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] HUD click EXCEPTION: " + e.Message);
            }
        }

        private void ToggleWindow()
        {
            // The close branch needs both the open flag and an existing window. Otherwise the
            // window is opened.
            if (m_windowOpen && m_window != null)
            {
                try { m_window.Close(); }
                catch (Exception e) { Debug.Log("[WG++] window.Close EXCEPTION: " + e.Message); }
                m_windowOpen = false;
                if (m_escRegistered)
                {
                    try { m_escapeManager?.ClearRootEscapeHandler(this); }
                    catch (Exception e) { Debug.Log("[WG++] ClearRootEscapeHandler EXCEPTION: " + e.Message); }
                    m_escRegistered = false;
                }
                return;
            }

            try
            {
                // The window is built once and reused, so the OnCloseStart handler is attached
                // only once. That handler resets the flags when the window closes through its own
                // controls as well as through Close().
                if (m_window == null)
                {
                    m_window = new TwoHomesWindow();
                    m_window.OnCloseStart += (Mafi.Unity.UiToolkit.Library.Window _) =>
                    {
                        m_windowOpen = false;
                        if (m_escRegistered)
                        {
                            try { m_escapeManager?.ClearRootEscapeHandler(this); }
                            catch (Exception e) { Debug.Log("[WG++] ClearRootEscapeHandler EXCEPTION: " + e.Message); }
                            m_escRegistered = false;
                        }
                    };
                }

                m_window.Open(m_uiRoot);

                try
                {
                    // MakeMovable is looked up by reflection, public or not. If it is absent, the
                    // null-conditional call is skipped and the window stays where it opened.
                    var makeMovable = m_window.GetType().GetMethod(
                        "MakeMovable",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Instance);
                    makeMovable?.Invoke(m_window, null);
                }
                catch (Exception e)
                {
                    Debug.Log("[WG++] MakeMovable EXCEPTION: " + e.Message);
                }

                m_windowOpen = true;
                // Stored for OnEscape's same-frame check.
                m_openFrame = Time.frameCount;

                try
                {
                    m_escapeManager?.AddRootEscapeHandler(this);
                    m_escRegistered = true;
                }
                catch (Exception e)
                {
                    Debug.Log("[WG++] AddRootEscapeHandler EXCEPTION: " + e.Message);
                }
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] ToggleWindow EXCEPTION: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when it closes the window, which consumes the Escape. An Escape in the
        /// opening frame returns false and changes nothing.
        /// </summary>
        public bool OnEscape()
        {
            // The handler is kept through an Escape ignored in the opening frame, so a later Escape
            // still closes the window; any other Escape clears it.
            if (m_escRegistered && Time.frameCount > m_openFrame)
            {
                try { m_escapeManager?.ClearRootEscapeHandler(this); }
                catch (Exception e) { Debug.Log("[WG++] OnEscape ClearRootEscapeHandler EXCEPTION: " + e.Message); }
                m_escRegistered = false;
            }
            if (m_windowOpen && Time.frameCount > m_openFrame)
            {
                try { m_window?.Close(); }
                catch (Exception e) { Debug.Log("[WG++] OnEscape Close EXCEPTION: " + e.Message); }
                m_windowOpen = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Recursion stops below depth 10, so 11 levels are searched. The strict comparison keeps
        /// the first node found in pre-order when counts tie.
        /// </summary>
        private static void FindNodeWithMostChildren(
            UiComponent node, ref UiComponent best, ref int bestCount, int depth)
        {
            if (depth > 10) return;
            int count = node.ChildrenCount;
            if (count > bestCount) { best = node; bestCount = count; }
            foreach (var child in node.AllChildren)
                FindNodeWithMostChildren(child, ref best, ref bestCount, depth + 1);
        }
    }
}
