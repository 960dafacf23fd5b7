/*
 * Shows or hides the onboarding prompts from the shared onboarding flag, sets the sky colours at
 * start, and ends onboarding on any click.
 */
using UnityEngine;

public class Onboarding : MonoBehaviour
{
    public GameObject contactText;
    public GameObject pressAnyIndicator;
    public GameObject onboardingTextDemo;

    State state;

    void Start()
    {
        state = State.Instance;
        state.Subscribe(State.Key.isOnboarding, OnOnboardingChange, true);

        state.SkySet(new float[][]
        {
            new float[] { 0.251f, 0.239f, 0.522f }, // #404285
            new float[] { 0.910f, 0.310f, 0.433f }, // #e85070
            new float[] { 0.094f, 0.071f, 0.169f }, // #181b2b
            new float[] { 0.384f, 0.686f, 0.518f }, // #62af84
        });
    }

    void Update()
    {
        if (state.isOnboarding && InputUtils.ClickAny(true))
        {
            state.ToggleOnboarding(false);
        }
    }

    /// <summary>
    /// Contact text shows only outside onboarding; during onboarding, demo mode shows the demo text
    /// and otherwise the press-any indicator, so at most one of the two appears.
    /// </summary>
    void OnOnboardingChange()
    {
        contactText.SetActive(!state.isOnboarding);
        pressAnyIndicator.SetActive(state.isOnboarding && !state.isDemoMode);
        onboardingTextDemo.SetActive(state.isOnboarding && state.isDemoMode);
    }
}
