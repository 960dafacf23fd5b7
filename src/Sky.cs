/*
 * Sets the scene skybox to the assigned material once at start.
 */
using UnityEngine;

/**
 * Apply skybox.
 */
public class Sky : MonoBehaviour
{
    public Material material;

    void Start()
    {
        RenderSettings.skybox = material;
    }
}
