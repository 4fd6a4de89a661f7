namespace MixHardware
{
    /// <summary>
    /// A gate of a piece of hardware, such as a calibration box.
    /// </summary>
    public interface IHardwareGate
    {
    }
}
