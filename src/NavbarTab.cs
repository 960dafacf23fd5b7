/*
 * Tags a navbar child with the Tab value it stands for.
 */
using UnityEngine;

public class NavbarTab : MonoBehaviour
{
    public Tab tab;
}
