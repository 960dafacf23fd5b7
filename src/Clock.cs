using System;
using System.Collections;
using UnityEngine;
using TMPro;

/**
 * Sets the time of the text element based on the computer clock.
 */
public class Clock : MonoBehaviour
{
  TMP_Text text;

  IEnumerator UpdateTime ()
  {
    while (true)
    {
      text.text = DateTime.Now.ToString("h:mm tt");
      // Refreshes once a minute, so the shown time can lag the real clock by up to a minute.
      yield return new WaitForSeconds(60);
    }
  }

  void Awake()
  {
    text = GetComponent<TextMeshPro>();
    // Started by name, so it can only be stopped by the same string name.
    StartCoroutine("UpdateTime");
  }
}
