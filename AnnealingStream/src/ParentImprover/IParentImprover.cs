/*
 * Exposes a Start call and a read-only IsRunning flag to callers.
 */
namespace AnnealingStream.ParentImprover
{
	public interface IParentImprover
	{
        bool IsRunning { get; }
        void Start();
	}
}
