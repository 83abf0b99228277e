/*
 * Result envelope with a success flag, a numeric code and a message; the generic subclass adds a
 * typed payload.
 */
namespace ElsaBex.DLL2.DeviceProtocols
{
    public class ManagerResult<T> : ManagerResultBase
    {
        public T Data { get; set; }
    }
    public class ManagerResultBase
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string Message { get; set; }
    }
}
