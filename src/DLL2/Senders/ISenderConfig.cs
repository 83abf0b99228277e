namespace ElsaBex.DLL2.Senders;
/// <summary>
/// Lets a config be matched to the sender that handles it.
/// </summary>
public interface ISenderConfig
{
    /// <summary>
    /// Protocolo de envío de bytes que el sender implementa
    /// </summary>
    SenderType SenderType { get; }
}
