namespace TorvoLia
{
    public interface IMbEmpty { bool IsEmpty { get; } }
}
