namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

/// <summary>
/// Define los códigos de respuesta específicos del protocolo UHF Reader/Boxx (Synorio)
/// </summary>
public static class UhfReaderManagerErrorCodes
{
    /// <summary>
    /// El lector UHF no ha respondido o la respuesta no es la esperada
    /// </summary>
    public const int EmptyResponse = -201;
    /// <summary>
    /// El lector UHF no ha respondido con un formato correcto
    /// </summary>
    public const int InvalidResponseFormat = -202;
    /// <summary>
    /// El lengajo de entrada al método de gestión del comado contiene datos incoherentes
    /// </summary>
    public const int InvalidInput = -203;
    /// <summary>
    /// El lector ha informado un error durante la ejecución de la orden
    /// </summary>
    public const int DeviceCommandError = -204;
    /// <summary>
    /// All codes here are negative so they cannot overlap with positive results.
    /// </summary>
    public const int CorruptedResponse = -205;
    /// <summary>
    /// -299 sits at the end of the -2xx range used by this manager.
    /// </summary>
    public const int GenericException = -299;
}
