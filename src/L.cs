/*
 * Debug logging helper: joins any arguments with spaces after a "[L.G]" prefix and prints nulls as
 * "null".
 */
using System.Text;
using UnityEngine;

public static class L
{
	public static void G(params object[] args)
	{
		var sb = new StringBuilder();
		sb.Append("[L.G]");
		foreach (var arg in args)
		{
			sb.Append(" ");
			sb.Append(arg == null ? "null" : arg.ToString());
		}
		Debug.Log(sb.ToString());
	}
}
