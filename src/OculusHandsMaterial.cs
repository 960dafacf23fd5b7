/*
 * Polls each frame for the left and right hand render objects by name, puts the given material on
 * each one when it is found, and removes itself once both are done.
 */
using UnityEngine;

/**
 * Immediately apply material to Oculus hand model.
 */
public class OculusHandsMaterial : MonoBehaviour
{
    public Material material;

    GameObject handLeft;
    GameObject handRight;

    /// <summary>
    /// These flags stop further lookups for a hand that already has the material.
    /// </summary>
    bool handLeftAssigned;
    bool handRightAssigned;

    void Update()
    {
        if (!handLeftAssigned)
        {
            handLeft = GameObject.Find("hand_left_renderPart_0");
            if (handLeft)
            {
                handLeft.GetComponent<Renderer>().material = material;
                handLeftAssigned = true;
            }
        }

        if (!handRightAssigned)
        {
            handRight = GameObject.Find("hand_right_renderPart_0");
            if (handRight)
            {
                handRight.GetComponent<Renderer>().material = material;
                handRightAssigned = true;
            }
        }

        if (handLeftAssigned && handRightAssigned)
        {
            Destroy(GetComponent<OculusHandsMaterial>());
        }
    }
}
