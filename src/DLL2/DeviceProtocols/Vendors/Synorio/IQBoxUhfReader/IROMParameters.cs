namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;


/// <summary>
/// Interface for the differente ROM sections parameters.
/// </summary>
public interface IROMParameters
{
    /// <summary>
    /// Convierte los parámetros a bytes.
    /// </summary>
    byte[] ToBytes();

    /// <summary>
    /// Carga los parámetros a partir de bytes.
    /// </summary>
    void LoadFromBytes(byte[] data);

    /// <summary>
    /// Valida los parámetros.
    /// </summary>
    bool Validate(out string validationError);

    /// <summary>
    /// Obtiene la longitud esperada de los datos.
    /// </summary>
    int GetExpectedLength();
}
