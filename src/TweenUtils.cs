/*
 * Fades a UI image or TextMeshPro text from its current color to a target color, over 0.4 seconds
 * by default, with ease-out-quint easing through LeanTween.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;

public static class TweenUtils
{
	public static void ImageColor(Image image, Color colorTo, float duration = 0.4f) 
	{
		LeanTween.value(image.gameObject, val => { image.color = val; }, image.color, colorTo, duration).setEaseOutQuint();
	}

	public static void TextColor(TextMeshProUGUI text, Color colorTo, float duration = 0.4f) 
	{
		LeanTween.value(text.gameObject, val => { text.color = val; }, text.color, colorTo, duration).setEaseOutQuint();
	}
}
