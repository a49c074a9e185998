/*
 * Three-valued LED state: off, on or flashing.
 */
namespace PeldaZo.Cradle
{
	public enum LEDStatus
	{
		Off,
		On,
		Flashing
	}
}
