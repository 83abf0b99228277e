namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

/// <summary>
/// Modo RF utilizado por el lector UHF para comunicarse con las etiquetas
/// </summary>
public enum RfMode : byte
{
    /// <summary>
    /// Modo que maximiza la tasa de lectura sin importar regulaciones regionales
    /// </summary>
    ReadRate_MillerM2 = 1,
    /// <summary>
    /// Modo que maximiza la tasa de lectura manteniendo cumplimiento normativo internacional
    /// </summary>
    Etsi_MillerM2 = 3,
    /// <summary>
    /// Modo mas adecuado para ciertas regiones específicas
    /// </summary>
    EtsiDrm_MillerM4 = 5,
    /// <summary>
    /// The byte values are sent to the reader, so gaps such as 2, 4 and 14 must be kept.
    /// </summary>
    FccDrm_MillerM4 = 7,
    /// <summary>
    /// Modo que maximiza la tasa de lectura sin importar regulaciones regionales
    /// </summary>
    ReadRate_FM0 = 11,
    /// <summary>
    /// Modo alternativo internacional como Square Wave
    /// </summary>
    Etsi_MillerM2_2 = 12,
    /// <summary>
    /// Modo con mayor sensibilidad pero menor tasa de lectura
    /// </summary>
    Sensitivity_MillerM8 = 13,
    /// <summary>
    /// Modo que maximiza la tasa de lectura sin importar regulaciones regionales
    /// </summary>
    ReadRate_MillerM4 = 15,
}
