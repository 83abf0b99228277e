namespace ElsaBex.DLL2.L2_VendorProtocols.Synorio
{
    // Clase base que utilizan los packet wrapper de los distintos protocolos
    // para que tengan los métodos necesarios y usar la clase correcta.
    internal interface IPacketWrapper
    {
        /// <summary>
        /// Adds transport framing around a vendor command; Unwrap removes it from a response.
        /// </summary>
        byte[] Wrap(byte[] vendorCommand);

        byte[] Unwrap(byte[] responseData);

        /// <summary>
        /// Checks a response's framing before Unwrap is trusted to strip it.
        /// </summary>
        bool VerifyWrapping(byte[] responseData);
    }
}
