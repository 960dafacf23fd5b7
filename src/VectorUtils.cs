/*
 * Extension methods that return a copy of a Vector2, Vector3 or Color with one component set or
 * increased, so calls can be chained.
 */
using UnityEngine;

// Usage
// Vector2 a;
// a.SetX(1).AddY(1);

public static class VectorUtils
{
	/// <summary>
	/// The receiver is a struct passed by value, so the caller's variable is unchanged; assign the
	/// result, as BookController does with SetZ.
	/// </summary>
	public static Vector2 SetX(this Vector2 v, float x) { v.x = x; return v; }
	public static Vector2 SetY(this Vector2 v, float y) { v.y = y; return v; }
	public static Vector3 SetX(this Vector3 v, float x) { v.x = x; return v; }
	public static Vector3 SetY(this Vector3 v, float y) { v.y = y; return v; }
	public static Vector3 SetZ(this Vector3 v, float z) { v.z = z; return v; }
	/// <summary>
	/// The Color setters do not clamp, so values outside 0 to 1 pass through.
	/// </summary>
	public static Color SetR(this Color c, float r) { c.r = r; return c; }
	public static Color SetG(this Color c, float g) { c.g = g; return c; }
	public static Color SetB(this Color c, float b) { c.b = b; return c; }
	public static Color SetA(this Color c, float a) { c.a = a; return c; }

	/// <summary>
	/// The Add variants do not clamp either; e.g. AddA(0.5f) on alpha 0.8 gives 1.3.
	/// </summary>
	public static Vector2 AddX(this Vector2 v, float x) { v.x += x; return v; }
	public static Vector2 AddY(this Vector2 v, float y) { v.y += y; return v; }
	public static Vector3 AddX(this Vector3 v, float x) { v.x += x; return v; }
	public static Vector3 AddY(this Vector3 v, float y) { v.y += y; return v; }
	public static Vector3 AddZ(this Vector3 v, float z) { v.z += z; return v; }
	public static Color AddR(this Color c, float r) { c.r += r; return c; }
	public static Color AddG(this Color c, float g) { c.g += g; return c; }
	public static Color AddB(this Color c, float b) { c.b += b; return c; }
	public static Color AddA(this Color c, float a) { c.a += a; return c; }
}
