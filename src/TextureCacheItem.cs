/*
 * Pairs a cached Texture2D with a time value, which stays -1 until the constructor sets it.
 */
using UnityEngine;
using UnityEngine.Networking;
internal class TextureCacheItem
{
    public Texture2D texture;

    public float timeHit = -1;
    public TextureCacheItem(Texture2D textureIn, float timeHitIn)
    {
        texture = textureIn;
        timeHit = timeHitIn;
    }
}
