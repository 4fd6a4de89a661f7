namespace MixHardware
{
    /// <summary>
    /// A class for the AMX microcontroller unit (MCU).
    /// </summary>
    public class Amx : Mcu
    {
        #region Constructor
        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="instr">IDAX instrument</param>
        /// <param name="name">Name of the MCU e.g. 'AMX-2.0'.</param>
        public Amx(IdaxPlatform instr, string name)
            : base(instr, name)
        {
        }
        #endregion
    }
}
