/// <summary>
/// The two apps first, in the order of the home menu's entries, then the home menu itself.
/// </summary>
public enum Section
{
  Book,
  Comic,
  Home
}
