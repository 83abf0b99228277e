namespace ElsaBex.DLL2.Senders;
public enum SenderMessageType
{
    /// <summary>
    /// Mensaje estándar. Se usará el patrón de respuesta definido en configSender.ResponsePatternType;
    /// </summary>
    Standard,
    /// <summary>
    /// Mensaje genérico. El sender usará el patrón que tenga activo por defecto (configuración de bajo nivel inicial).
    /// </summary>
    Generic,
    /// <summary>
    /// Mensaje forzado para forzar la recepción de la respuesta.
    /// </summary>
    Forced,
}
