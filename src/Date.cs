/*
 * Shows today's local date, weekday first, in the attached TextMeshPro text.
 */
using UnityEngine;
using TMPro;
using System;


public class Date : MonoBehaviour
{
    void Awake()
    {
        GetComponent<TextMeshPro>().text = DateTime.Now.ToString("dddd, d MMM");
    }
}
