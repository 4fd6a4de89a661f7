namespace MixHardware
{
    /// <summary>
    /// A class for the AMX microcontroller unit (MCU).
    /// </summary>
    public class Amx : Mcu
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="Amx"/> class.
        /// </summary>
        /// <param name="instr">IDAX instrument</param>
        /// <param name="name">Name of the MCU e.g. 'amx'.</param>
        public Amx(IdaxPlatform instr, string name)
            : base(instr, name)
        {
        }
        #endregion
    }
}
