/*
 * Book menu screen: each enable sets the sky to four light grays, and the back input calls
 * State.Back whenever it fires.
 */
using UnityEngine;

public class BookMenu : MonoBehaviour
{
    float[][] bookSkyColors = new float[][]
    {
        new float[] { 250f/255f, 250f/255f, 250f/255f },
        new float[] { 245f/255f, 245f/255f, 245f/255f },
        new float[] { 240f/255f, 240f/255f, 240f/255f },
        new float[] { 235f/255f, 235f/255f, 235f/255f },
    };
    State state;

    void Awake ()
    {
        state = State.Instance;
    }

    void OnEnable ()
    {
        state.SkySet(bookSkyColors);
    }

    void Update ()
    {
        if (InputUtils.Back())
        {
            state.Back();
        }
    }
}
