/*
 * Holds the annealing improver's minimum upgrade interval, 5 * 1000 = 5000.
 */
namespace AnnealingStream.ParentImprover.Annealing{
	public class AnnealingConsts {
		public const long MIN_UPGRADE_INTERVAL = 5 * 1000;		
	}
}
