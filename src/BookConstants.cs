/// <summary>
/// Books and their thumbnails are stored under the app's persistent data folder.
/// </summary>
public class BookConstants
{
    public static string ROOT_FOLDER = UnityEngine.Application.persistentDataPath + "/books";
}
