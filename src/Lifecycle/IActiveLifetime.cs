/*
 * Contract exposing a single flag telling whether something is active.
 */
namespace Lorvinix.Mobile.Lifecycle
{
	public interface IActiveLifetime
    {
        bool IsActive { get; }
    }
}
