namespace TorvoLia
{
public static partial class Furnish
{
}
}
