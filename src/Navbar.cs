/*
 * Drives a row of navigation tabs: it gathers every child that carries a NavbarTab, recolours
 * their panels and labels to show the selected tab, and moves the selection with directional input
 * while the shared state marks the navbar active. Start fills three lists (tabs, panels, texts)
 * that share one index, then subscribes to onboarding and navbar-active changes. OnEnable, Update,
 * Navigate and the subscriptions all end in Highlight, where an index of -1 marks no tab. A BACK
 * tab is never sent to the state as the current tab; choosing it goes back instead.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Navbar : MonoBehaviour
{
    public Material tabMaterial;
    public Material tabMaterialActive;
    public Material tabMaterialHovered;

    /// <summary>
    /// Runs in step with tabs and texts: index i in all three lists belongs to the same child, so
    /// they are only ever filled together in Start.
    /// </summary>
    private List<Image> panels;
    private State state;
    private List<Tab> tabs;
    private List<TextMeshProUGUI> texts;

    /// <summary>
    /// Selected tab index; with several tabs it starts at 1, so a leading BACK tab is passed over.
    /// </summary>
    private int indexActive;

    void Start()
    {
        state = State.Instance;
        tabs = new List<Tab>();
        texts = new List<TextMeshProUGUI>();
        panels = new List<Image>();

        for (int i = 0; i < transform.childCount; i++)
        {
            Transform tab = transform.GetChild(i);
            // Children without a NavbarTab are skipped, so list indexes count tab children only,
            // not sibling positions.
            if (tab.gameObject.GetComponent<NavbarTab>() == null) { continue; }

            tabs.Add(tab.gameObject.GetComponent<NavbarTab>().tab);
            // Each tab child must hold its base image as child 0 and its label as child 1.
            panels.Add(tab.GetChild(0).GetComponent<Image>()); // Base.
            texts.Add(tab.GetChild(1).GetComponent<TextMeshProUGUI>()); // Text.
        }

        state.Subscribe(State.Key.isOnboarding, () =>
        {
            // During onboarding the last tab is shown as selected, otherwise the first; neither
            // uses the hover material.
            Highlight(state.isOnboarding ? tabs.Count - 1 : 0, false);
        }, true);

        state.Subscribe(State.Key.navbarActive, () =>
        {
            // A hidden navbar keeps its highlight; OnEnable sets it again when the object is
            // shown.
            if (!gameObject.activeSelf) { return; }

            if (state.navbarActive)
            {
                // When focus arrives with BACK first and other tabs after it, the selection moves
                // to index 1; for example, tabs [BACK, X] select X.
                if (tabs[0] == Tab.BACK && tabs.Count > 1)
                {
                    indexActive = 1;
                }
            }
            else
            {
                Sounds.Play(Sounds.Sound.HOVER);
                // Leaving focus when the only tab is BACK leaves no tab marked.
                if (tabs[0] == Tab.BACK && tabs.Count == 1)
                {
                    Highlight(-1, false);
                    return;
                }
            }
            // With focus the selection uses the hover material; without focus it uses the active
            // material.
            Highlight(indexActive, state.navbarActive);
        }, false);

        OnEnable();
    }

    private void OnEnable()
    {
        if (tabs == null) { return; }  // Not yet initialized. State.subscribe will handle.
        // One tab selects index 0 and several tabs select index 1; if that tab is BACK, no tab is
        // marked.
        if (tabs.Count == 1)
        {
            indexActive = 0;
        }
        else
        {
            indexActive = 1;
        }
        if (tabs[indexActive] == Tab.BACK)
        {
            Highlight(-1, false);
            return;
        }
        Highlight(indexActive, false);
    }

    void Update()
    {
        // Back input is checked before the navbar-active test, so it works whether or not the
        // navbar has focus.
        if (InputUtils.Back())
        {
            state.Back();
            return;
        }

        if (!state.navbarActive) { return; }

        // Left and Up both step back and only Right steps forward; the early returns keep the
        // index within 0..Count-1, so Left at index 0 does nothing.
        if (tabs.Count > 1)
        {
            if (InputUtils.Left() || InputUtils.Up())
            {
                if (indexActive == 0) { return; }
                indexActive--;
                Navigate(indexActive);
                return;
            }

            if (InputUtils.Right())
            {
                if (indexActive >= tabs.Count - 1) { return; }
                indexActive++;
                Navigate(indexActive);
                return;
            }
        }

        if (InputUtils.ClickAny(true))
        {
            // A COMIC_CONTROLS tab ignores clicks and keeps the navbar active.
            if (tabs[indexActive] == Tab.COMIC_CONTROLS) { return; }

            // Clicking BACK unmarks every tab and goes back, while any other tab stays marked with
            // the active material; both cases take focus away from the navbar.
            if (tabs[indexActive] == Tab.BACK)
            {
                Highlight(-1, false);
                state.Back();
                state.NavBarSetActive(false);
            }
            else
            {
                Highlight(indexActive, false);
                state.NavBarSetActive(false);
            }
            return;
        }
    }

    /// <summary>
    /// The parameter hides the field; callers pass the field after they have already changed it.
    /// </summary>
    void Navigate(int indexActive)
    {
        Sounds.Play(Sounds.Sound.HOVER);
        if (tabs[indexActive] != Tab.BACK)
        {
            state.NavbarTabSet(tabs[indexActive]);
        }
        Highlight(indexActive, true);
    }

    /// <summary>
    /// Resets every other tab to the base material and gray text, then marks the chosen one in
    /// white; with -1 no i matches, so all tabs are reset.
    /// </summary>
    void Highlight(int indexActive, bool navbarActive)
    {
        for (int i = 0; i < tabs.Count; i++)
        {
            if (i == indexActive) { continue; }
            panels[i].material = tabMaterial;
            texts[i].color = Colors.gray1;
        }

        if (indexActive == -1) { return; }
        Debug.Log(indexActive);

        texts[indexActive].color = Colors.white;

        if (navbarActive)
        {
            panels[indexActive].material = tabMaterialHovered;
        }
        else
        {
            panels[indexActive].material = tabMaterialActive;
        }
    }
}
