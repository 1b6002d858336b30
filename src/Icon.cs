/// <summary>
/// A class's icon. The classes that name one leave it null.
/// </summary>
public interface Icon
{
}
