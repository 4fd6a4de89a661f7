/*
 * Xvu subtype for Idax300 instruments that adds no behaviour of its own.
 */
namespace MixHardware.Idax300
{
	public class Vax : Xvu
	{
		public Vax(Idax300Instrument instr, string name) : base(instr, name)
		{
		}
	}
}
