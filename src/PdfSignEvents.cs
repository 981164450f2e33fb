using System.Runtime.InteropServices;

namespace WeldaLia
{
    /// <summary>
    /// The COM source (events) interface of PdfSignImp. Nothing raises events, so it has no members.
    /// </summary>
    [Guid("5C0F6B7E-3D2A-4B8E-9F41-7A6D2C9E1B53")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PdfSignEvents
    {
    }
}
