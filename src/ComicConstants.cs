/*
 * Static paths and sizes shared by the comic code; ROOT_FOLDER sits under Unity's persistent data
 * path.
 */
using UnityEngine;

public class ComicConstants
{
  public static string ROOT_FOLDER = Application.persistentDataPath + "/comics";
  public static float PAGE_HEIGHT_W_MARGIN = 50;
  public static string S3_URL = "https://cdn.comics.example";
}
