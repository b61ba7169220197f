/*
 * Contract with one method that returns a kind as a string.
 */
namespace Lorvinix.Mobile
{
    public interface IServiceEndpointKindProvider
    {
        string GetKind();
    }
}
