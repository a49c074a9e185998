/*
 * Three constraint modes: read-only, update once, or update always.
 */
namespace PeldaZo.Cradle
{
	public enum ConstraintsMode
	{
		ReadOnly,
		UpdateOnce,
		UpdateAlways
	}
}
